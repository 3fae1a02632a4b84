/*
 * Helpers that reach private members through reflection. The generic getters and setters read and
 * write named fields and properties. The routed-event helpers list or remove a button's Click
 * handlers. The WpfHexaEditor extensions provide a find-first and find-next search for the hex
 * editor's FindWindow, driven by the FindIndexOfFixed scan of a ByteProvider. The scan sets the
 * provider's long-process flag and progress, and raises its events through the events' private
 * delegate fields. FindFirstFixed stops the scan after the first match and relies on completeFind
 * to clear the flag and raise the completion event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WpfHexaEditor;
using WpfHexaEditor.Dialog;
using WpfHexaEditor.Core;
using WpfHexaEditor.Core.Bytes;
using WpfHexaEditor.Core.MethodExtention;
using System.IO;

namespace DD
{
    /// <summary>
    /// Extensions and helper functions that can access private and public methods and fields
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Instance members only, both public and non-public; static members are not found.
        /// </summary>
        private static BindingFlags bindingFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A missing field gives null. That works for reference types, but for a value type T the
        /// unboxing cast throws NullReferenceException.
        /// </summary>
        public static T GetFieldValue<T>(this object obj, string name)
        {
            // Set the flags so that private and public fields from instances will be found
            var field = obj.GetType().GetField(name, bindingFlags);
            return (T)field?.GetValue(obj);
        }

        public static T GetPropertyValue<T>(this object obj, string name)
        {
            // Set the flags so that private and public properties from instances will be found
            var field = obj.GetType().GetProperty(name, bindingFlags);
            return (T)field?.GetValue(obj);
        }

        public static void SetPropertyValue<T>(this object obj, string name, T value)
        {
            // Set the flags so that private and public properties from instances will be found
            var field = obj.GetType().GetProperty(name, bindingFlags);
            field?.SetValue(obj, value);
        }

        /// <summary>
        /// No null check on the lookup, so a missing field name throws NullReferenceException
        /// instead of being ignored.
        /// </summary>
        public static void ClearFieldValue(this object obj, string name)
        {
            // Set the flags so that private and public fields from instances will be found
            var field = obj.GetType().GetField(name, bindingFlags);
            field.SetValue(obj, null);
        }

        /// <summary>
        /// Reads UIElement's non-public EventHandlersStore and asks it for the handlers of
        /// routedEvent; returns null when no handler has ever been added to the element.
        /// </summary>
        public static RoutedEventHandlerInfo[] GetRoutedEventHandlers(UIElement element, RoutedEvent routedEvent)
        {
            // 1. Get EventHandlersStore instance which stores event-to-handler mapping
            var eventHandlersStoreProperty = typeof(UIElement).GetProperty(
                "EventHandlersStore", BindingFlags.Instance | BindingFlags.NonPublic);
            object eventHandlersStore = eventHandlersStoreProperty.GetValue(element, null);

            // If no event handlers subscribed, eventHandlersStore will be null.
            if (eventHandlersStore == null)
                return null;

            // 2. Invoke GetRoutedEventHandlers 
            var getRoutedEventHandlers = eventHandlersStore.GetType().GetMethod(
                "GetRoutedEventHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var result = (RoutedEventHandlerInfo[])getRoutedEventHandlers.Invoke(
                eventHandlersStore, new object[] { routedEvent });

            return result;
        }

        /// <summary>
        /// Removes every handler currently registered for the button's Click event, which lets a
        /// caller install a replacement handler.
        /// </summary>
        internal static void RemoveClickEvent(Button b)
        {
            var existingHandler = GetRoutedEventHandlers(b, Button.ClickEvent);
            if (existingHandler == null)
                return;
            foreach (RoutedEventHandlerInfo h in existingHandler)
                b.Click -= (RoutedEventHandler)h.Handler;
        }

        /// <summary>
        /// Click handler for FindWindow's find-first button. It reads the window's private _parent
        /// editor and its FindHexEdit pattern box, then searches from offset 0 without
        /// highlighting.
        /// </summary>
        public static void FindFirstButton_Click_Fixed(this FindWindow myFind, object sender, RoutedEventArgs e)
        {
            var hexaEditor = myFind.GetFieldValue<HexEditor>("_parent");
            var findEditor = myFind.GetFieldValue<HexEditor>("FindHexEdit");

            if (hexaEditor == null)
                return;

            hexaEditor.FindFirstFixed(findEditor.GetAllBytes());
        }

        /// <summary>
        /// Searches again from one byte past the current selection start, so the match that is
        /// already selected is skipped.
        /// </summary>
        public static void FindNextButton_Click_Fixed(this FindWindow myFind, object sender, RoutedEventArgs e)
        {
            var hexaEditor = myFind.GetFieldValue<HexEditor>("_parent");
            var findEditor = myFind.GetFieldValue<HexEditor>("FindHexEdit");

            //Next
            if (hexaEditor != null)
                hexaEditor.FindFirstFixed(findEditor.GetAllBytes(), hexaEditor.SelectionStart + 1);
        }

        /// <summary>
        /// Clears IsOnLongProcess and raises LongProcessCompleted, but only if the flag is still
        /// set; a scan abandoned after its first result never reaches its own cleanup code.
        /// </summary>
        public static void completeFind(this ByteProvider myProvider)
        {
            if (myProvider.IsOnLongProcess)
            {
                myProvider.SetPropertyValue("IsOnLongProcess", false);
                myProvider.GetFieldValue<EventHandler>("LongProcessCompleted")?.Invoke(myProvider, new EventArgs());
            }
        }

        /// <summary>
        /// A lazy iterator, so none of this runs until it is enumerated. Bytes are read one at a
        /// time until one matches the first pattern byte. The scan then rewinds one byte, reads a
        /// chunk of up to 1 MB through the provider's private _stream, yields each pattern match
        /// found in that chunk, and jumps past the chunk. A null or empty pattern yields nothing.
        /// </summary>
        public static IEnumerable<long> FindIndexOfFixed(this ByteProvider myProvider,
                                                    byte[] bytesTofind, long startPosition = 0)
        {
            if (bytesTofind != null)
            {
                if (bytesTofind.Length == 0)
                    yield break;

                //Correct StartPosition
                if (startPosition > myProvider.Length)
                    startPosition = myProvider.Length;

                else if (startPosition < 0)
                    startPosition = 0;

                // Out-of-range start values are clamped first, so a negative start scans from 0
                // and a start past the end yields nothing.
                myProvider.Position = startPosition;

                byte[] buffer = new byte[1048576]; // 1mb buffer
                bool cancel = false;

                myProvider.SetPropertyValue("IsOnLongProcess", true);
                myProvider.GetFieldValue<EventHandler>("LongProcessStarted")?.Invoke(myProvider, new EventArgs());

                var _stream = myProvider.GetFieldValue<Stream>("_stream");

                for (long i = startPosition; i < myProvider.Length; i++)
                {
                    // Progress is updated every 200 iterations of i, as Position / Length.
                    if (i % 200 == 0)
                        myProvider.SetPropertyValue("LongProcessProgress", myProvider.Position / (double)myProvider.Length);

                    // Clearing IsOnLongProcess from elsewhere ends the scan here, and
                    // LongProcessCanceled is raised instead of LongProcessCompleted.
                    if (!myProvider.IsOnLongProcess)
                    {
                        cancel = true;
                        break;
                    }

                    if ((byte)myProvider.ReadByte() == bytesTofind[0])
                    {
                        // Undoes the ReadByte so the chunk starts on the matching byte. With a
                        // match at offset p, Position goes back to p and i becomes p - 1, so a
                        // chunk index plus i + 1 is the absolute offset: index 0 gives p.
                        myProvider.Position--;
                        i--;

                        //Create new buffer if size remaining is smaller.
                        if (buffer.Length > myProvider.Length - myProvider.Position)
                            buffer = new byte[myProvider.Length - myProvider.Position];

                        _stream.Read(buffer, 0, buffer.Length);

                        var startIndexes = buffer.FindIndexOf(bytesTofind);

                        //Yield indexes
                        foreach (var index in startIndexes)
                            yield return index + i + 1;

                        // Moves i to p - 1 + chunk length; the loop's i++ then continues at the
                        // first byte after the chunk.
                        i += buffer.Length;
                    }
                }

                // Reached only when the whole sequence is enumerated; a caller that stops early
                // skips this cleanup.
                myProvider.SetPropertyValue("IsOnLongProcess", false);

                var canceledEvent = myProvider.GetFieldValue<EventHandler>("LongProcessCanceled");
                var completedEvent = myProvider.GetFieldValue<EventHandler>("LongProcessCompleted");

                if (cancel)
                {
                    if (canceledEvent != null)
                    {
                        canceledEvent(myProvider, new EventArgs());
                    }
                }
                else
                {
                    if (completedEvent != null)
                    {
                        completedEvent(myProvider, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the offset of the first match at or after startPosition, and selects data.Length
        /// bytes there. It returns -1 for null data, a closed provider, no match, or any exception.
        /// First() throws when nothing is found, and the catch turns that into -1.
        /// </summary>
        public static long FindFirstFixed(this HexEditor myEditor, byte[] data, long startPosition = 0, bool highLight = false)
        {
            if (data == null)
                return -1;

            var _provider = myEditor.GetFieldValue<ByteProvider>("_provider");

            if (!ByteProvider.CheckIsOpen(_provider))
                return -1;

            // Clears old highlights before searching, so a failed search leaves none behind.
            myEditor.UnHighLightAll();

            try
            {
                var firstIndex = _provider.FindIndexOfFixed(data, startPosition).First();

                // First() stops the iterator at its first result, which skips its own cleanup;
                // completeFind clears the long-process flag and raises the completion event
                // instead.
                _provider.completeFind();
                myEditor.SetPosition(firstIndex, data.Length);

                //Higlight all occurence if its True
                if (highLight)
                {
                    myEditor.AddHighLight(firstIndex, data.Length);

                    //Set marker on ScrollBar
                    myEditor.GetType().GetMethod("SetScrollMarker", BindingFlags.Instance|BindingFlags.NonPublic).Invoke(myEditor, 
                        new object[] { firstIndex, ScrollMarker.SearchHighLight });

                    myEditor.SelectionStart = firstIndex;
                    myEditor.GetType().GetMethod("UpdateHighLight", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(myEditor,
                        null);
                }

                return firstIndex;
            }
            catch
            {
                myEditor.UnSelectAll(false);
                myEditor.UnHighLightAll();
                return -1;
            }
        }
    }
}

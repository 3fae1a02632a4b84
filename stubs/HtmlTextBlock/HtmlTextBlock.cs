// Stand-in for the HtmlTextBlock control (namespace and class HtmlTextBlock): a TextBlock that
// shows a small subset of HTML set through its Html property. Own code, written from the callers:
// the tags the app's messages use (b/strong, i/em, u, a href, br, p, font color/size, span) become
// WPF inlines; links are Hyperlinks, whose clicks bubble as Hyperlink.ClickEvent to handlers that
// the windows add on the block.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace HtmlTextBlock
{
    public class HtmlTextBlock : TextBlock
    {
        public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register(
            "Html", typeof(string), typeof(HtmlTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, OnHtmlChanged));

        public HtmlTextBlock()
        {
            TextWrapping = TextWrapping.Wrap;
        }

        /// <summary>The markup shown; setting it rebuilds the block's inlines.</summary>
        public string Html
        {
            get => (string)GetValue(HtmlProperty);
            set => SetValue(HtmlProperty, value);
        }

        private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HtmlTextBlock)d).Render((string)e.NewValue);
        }

        private static readonly Regex Token = new Regex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*?)(/?)>|<!--.*?-->", RegexOptions.Singleline);
        private static readonly Regex Attribute = new Regex(@"([a-zA-Z\-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))");

        private void Render(string html)
        {
            Inlines.Clear();
            if (string.IsNullOrEmpty(html))
                return;

            // Each open tag pushes the span that later text goes into; a closing tag pops back to
            // its own span, so a missing close tag does not swallow the rest.
            var stack = new List<KeyValuePair<string, Span>>();
            Span root = new Span();
            Span current = root;
            bool lastWasBreak = true;

            int pos = 0;
            foreach (Match m in Token.Matches(html))
            {
                if (m.Index > pos)
                    lastWasBreak = AddText(current, html.Substring(pos, m.Index - pos)) ? false : lastWasBreak;
                pos = m.Index + m.Length;

                if (m.Value.StartsWith("<!--"))
                    continue;

                bool closing = m.Groups[1].Value == "/";
                bool selfClosing = m.Groups[4].Value == "/";
                string tag = m.Groups[2].Value.ToLowerInvariant();
                string attributes = m.Groups[3].Value;

                if (closing)
                {
                    int index = stack.FindLastIndex(p => p.Key == tag);
                    if (index >= 0)
                    {
                        stack.RemoveRange(index, stack.Count - index);
                        current = stack.Count > 0 ? stack[stack.Count - 1].Value : root;
                    }
                    if (tag == "p" || tag == "div" || tag == "li")
                    {
                        current.Inlines.Add(new LineBreak());
                        lastWasBreak = true;
                    }
                    continue;
                }

                switch (tag)
                {
                    case "br":
                        current.Inlines.Add(new LineBreak());
                        lastWasBreak = true;
                        continue;
                    case "p":
                    case "div":
                    case "li":
                        if (!lastWasBreak)
                        {
                            current.Inlines.Add(new LineBreak());
                            lastWasBreak = true;
                        }
                        break;
                }
                if (selfClosing)
                    continue;

                Span span = MakeSpan(tag, ParseAttributes(attributes));
                current.Inlines.Add(span);
                stack.Add(new KeyValuePair<string, Span>(tag, span));
                current = span;
            }
            if (pos < html.Length)
                AddText(current, html.Substring(pos));

            Inlines.Add(root);
        }

        private static bool AddText(Span target, string raw)
        {
            // HTML collapses runs of white space, line ends included.
            string text = Regex.Replace(raw, @"\s+", " ");
            text = WebUtility.HtmlDecode(text);
            if (text.Length == 0)
                return false;
            target.Inlines.Add(new Run(text));
            return text.Trim().Length > 0;
        }

        private static Dictionary<string, string> ParseAttributes(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match a in Attribute.Matches(text))
            {
                string value = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value;
                result[a.Groups[1].Value] = WebUtility.HtmlDecode(value);
            }
            return result;
        }

        private static Span MakeSpan(string tag, Dictionary<string, string> attributes)
        {
            Span span;
            switch (tag)
            {
                case "b":
                case "strong":
                    span = new Bold();
                    break;
                case "i":
                case "em":
                    span = new Italic();
                    break;
                case "u":
                    span = new Underline();
                    break;
                case "a":
                    var link = new Hyperlink();
                    if (attributes.TryGetValue("href", out string href) && Uri.TryCreate(href, UriKind.RelativeOrAbsolute, out Uri uri))
                        link.NavigateUri = uri;
                    span = link;
                    break;
                case "h1":
                case "h2":
                case "h3":
                    span = new Bold();
                    span.FontSize = tag == "h1" ? 20 : tag == "h2" ? 17 : 15;
                    break;
                default:
                    span = new Span();
                    break;
            }

            if (attributes.TryGetValue("color", out string color))
                ApplyColor(span, color);
            if (attributes.TryGetValue("size", out string size) && double.TryParse(size, out double points) && points > 0)
                span.FontSize = points <= 7 ? 8 + points * 2 : points; // <font size="1..7"> or a point size
            if (attributes.TryGetValue("style", out string style))
            {
                foreach (string declaration in style.Split(';'))
                {
                    int colon = declaration.IndexOf(':');
                    if (colon < 0)
                        continue;
                    string name = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                    string value = declaration.Substring(colon + 1).Trim();
                    if (name == "color")
                        ApplyColor(span, value);
                    else if (name == "font-weight" && (value == "bold" || value == "700" || value == "600"))
                        span.FontWeight = FontWeights.Bold;
                    else if (name == "font-style" && value == "italic")
                        span.FontStyle = FontStyles.Italic;
                    else if (name == "text-decoration" && value == "underline")
                        span.TextDecorations = System.Windows.TextDecorations.Underline;
                    else if (name == "font-size" && double.TryParse(value.Replace("px", "").Replace("pt", ""), out double px) && px > 0)
                        span.FontSize = px;
                }
            }
            return span;
        }

        private static void ApplyColor(Span span, string color)
        {
            try
            {
                if (ColorConverter.ConvertFromString(color) is Color c)
                    span.Foreground = new SolidColorBrush(c);
            }
            catch (FormatException)
            {
                // An unknown colour name leaves the inherited colour.
            }
        }
    }
}

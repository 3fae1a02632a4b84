/*
 * Shows the details of one disk item in a window. UpdateInfo fills the header from CurrentItem and
 * then calls SetGeneralInfo. SetGeneralInfo builds a list of DetailedInfo sections and binds it to
 * lvInfo: an expanded "General" section, followed by collapsed sections that MoreInfo builds for
 * child volumes or for the item itself. Any DiskInfo whose extraInfo holds "ExtraInfoRaidKey" gets
 * its rows from SetRaidExtraInfo instead of the usual property rows. Every row is drawn with a
 * bottom border line, and the last row of a section has that line reset to zero thickness.
 * CurrentItem must be set before UpdateInfo runs, and closing the window raises CloseEvent with
 * CurrentItem as the sender.
 */
using NortaRo;
using DD.classes;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using AT.MIN;

namespace DD
{
    /// <summary>
    /// Interaction logic for DetailInfoWindow.xaml
    /// </summary>
    public partial class DetailInfoWindow : Window
    {
        /// <summary>
        /// Holds the item every method here reads from; it must be assigned before UpdateInfo,
        /// because nothing here checks it for null.
        /// </summary>
        public DiskInfoWrapper CurrentItem { get; set; }
        /// <summary>
        /// Invoked from Window_Closing with CurrentItem as the sender, so a handler can tell which
        /// item's window was closed.
        /// </summary>
        public EventHandler CloseEvent;
        public DetailInfoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Refreshes the whole window from CurrentItem; each call rebuilds the section list rather
        /// than patching the old one.
        /// </summary>
        public void UpdateInfo()
        {
            lblName.Text = CurrentItem.dInfo.label;
            lblName.ToolTip = CurrentItem.dInfo.label;
            imgIcon.Source = CurrentItem.ImageJumbo;


            // The localized msg3505 format takes two arguments in this order: the group name, then
            // the size already formatted as a string.
            var info = Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3505"),
                                    CurrentItem.GroupName,
                                    CurrentItem.DiskSizeStr);
            lblInfo.Text = info;
            SetGeneralInfo();

            // The title uses its own format string, msg2778, filled with the group name only.
            var title = Tools.sprintf(NortaRo.Localizer.LocalizeString("msg2778"), CurrentItem.GroupName);
            this.Title = title;
        }

        /// <summary>
        /// Appends RAID rows to element.Children. The caller has already checked that
        /// "ExtraInfoRaidKey" exists; the cast assumes the entry is a
        /// ConcurrentDictionary&lt;string, object&gt; and throws InvalidCastException otherwise.
        /// Two rows are always added first, so the section is never empty. Each later row appears
        /// only when its key is present in the dictionary.
        /// </summary>
        private void SetRaidExtraInfo(DetailedInfo element, DiskInfo info)
        {
            ConcurrentDictionary<string, object> raidInfo = (ConcurrentDictionary<string, object>)info.extraInfo["ExtraInfoRaidKey"];

            element.Children.Add(new DetailedInfo()
            {
                Caption = DD.Resources.Strings.Default_aspx.msg2585,
                Value = DD.Resources.Strings.Default_aspx.msg2604,
                BorderLines = new Thickness(0, 0, 0, 1)
            });

            element.Children.Add(new DetailedInfo()
            {
                Caption = DD.Resources.Strings.Default_aspx.msg0055,
                Value = (info.fsType).ToString(),
                BorderLines = new Thickness(0, 0, 0, 1)
            });

            if (raidInfo.ContainsKey("level"))
            {
                element.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg3401,
                    Value = raidInfo["level"].ToString(),
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }
            if (raidInfo.ContainsKey("type"))
            {
                element.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg2584,
                    Value = raidInfo["type"].ToString(),
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }
            if (raidInfo.ContainsKey("state"))
            {
                element.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg0359 + ":",
                    Value = raidInfo["state"].ToString(),
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }
            // Both counts must be present for this row; with foundDisks 3 and totalDisks 4 the
            // value reads "3(4)".
            if (raidInfo.ContainsKey("foundDisks") && raidInfo.ContainsKey("totalDisks"))
            {
                var val = raidInfo["foundDisks"].ToString() + "(" + raidInfo["totalDisks"].ToString() + ")";
                element.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg2830 + ":",
                    Value = val,
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }
            if (raidInfo.ContainsKey("uuid"))
            {
                element.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg3500,
                    Value = raidInfo["uuid"].ToString(),
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }
            // The size row is meant to be the last RAID row, so it is drawn without the bottom
            // line; a size of 0 or less leaves it out.
            if (info.size > 0)
            {
                element.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg0051,
                    Value = info.size.StringFromSize(),
                    BorderLines = new Thickness(0, 0, 0, 0)
                });
            }
        }

        /// <summary>
        /// Builds every section for the list view. The General section describes either the item
        /// itself or, for volumes and partitions, its first parent disk; further sections are then
        /// added according to the item's group.
        /// </summary>
        private void SetGeneralInfo()
        {
            List<DetailedInfo> items = new List<DetailedInfo>();

            // Starts with the item's own DiskInfo; the block below may swap it for the parent
            // disk.
            DiskInfo g = this.CurrentItem.dInfo;
            DetailedInfo generalInfo = new DetailedInfo()
            {
                Caption = $"General",
                IsExpanded = true,
                IsInfoRow = false,
                ButtonShowInfoWindowVisible = false,
            };
            generalInfo.Info = this.CurrentItem;

            // For a logical volume or partition that has parents, the General section shows the
            // first parent, so fields such as vendor and serial come from the physical disk; the
            // volume's own data goes into the extra section added further down.
            if (this.CurrentItem.dInfo != null && this.CurrentItem.dInfo.parents != null && this.CurrentItem.dInfo.parents.Count() > 0)
            {
                if (this.CurrentItem.GroupOrder == DiskTypeGroup.DTGLogicalVolumes || this.CurrentItem.GroupOrder == DiskTypeGroup.DTGPartitions)
                {
                    g = this.CurrentItem.dInfo.parents.First();
                }
            }

            // A RAID disk skips all the ordinary property rows below.
            if (g.extraInfo.ContainsKey("ExtraInfoRaidKey"))
            {
                SetRaidExtraInfo(generalInfo, g);
            }
            else
            {
                // Each text field gets a row only when it is not null; an empty string would still
                // produce a row.
                if (g.productId != null)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg0046,
                        Value = g.productId,
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
                if (g.serial != null)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg2095,
                        Value = g.serial,
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
                if (g.vendor != null)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg0058,
                        Value = g.vendor,
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
                if (g.bus != null)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg0048,
                        Value = g.bus,
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
                if (g.productRevision != null)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg0049,
                        Value = g.productRevision,
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }

                if (g.size > 0)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg0051,
                        Value = g.size.StringFromSize(),
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }

                // Zero counts as a valid physical number; only negative values are left out.
                if (g.physicalNumber >= 0)
                {
                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg2582,
                        Value = g.physicalNumber.ToString(),
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }

                // Shows how many direct children the disk has, as a plain count.
                if (g.children.Length > 0)
                {

                    generalInfo.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg0056,
                        Value = g.children.Length.ToString(),
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
            }
            // Removes the bottom line from whichever row ended up last. This needs at least one
            // row: the RAID path always adds two, while the ordinary path adds rows only for
            // fields that are set.
            generalInfo.Children[generalInfo.Children.Count - 1].BorderLines = new Thickness(0, 0, 0, 0);
            items.Add(generalInfo);

            // Disks and mounted images get one collapsed section per direct child, captioned with
            // that child's label.
            if (this.CurrentItem.GroupOrder == DiskTypeGroup.DTGHardwareDisks ||
                this.CurrentItem.GroupOrder == DiskTypeGroup.DTGMountedImages)
            {
                if (this.CurrentItem.dInfo != null)
                {
                    foreach (var i in this.CurrentItem.dInfo.children)
                    {
                        var genInfo = MoreInfo(i, i.label);
                        items.Add(genInfo);

                    }
                }
            }

            // Volumes and partitions get a single section for their own DiskInfo; the empty label
            // makes MoreInfo use the msg2712 caption.
            if (this.CurrentItem.GroupOrder == DiskTypeGroup.DTGLogicalVolumes ||
                this.CurrentItem.GroupOrder == DiskTypeGroup.DTGPartitions)
            {
                var genInfo = MoreInfo(this.CurrentItem.dInfo, "");
                items.Add(genInfo);
            }
            // A new list is assigned on each call, which replaces whatever the view showed before.
            lvInfo.ItemsSource = items;
        }

        /// <summary>
        /// Builds one collapsed section for a volume or child disk. RAID entries return right after
        /// SetRaidExtraInfo. Other entries always get a file-system row and an offset row, followed
        /// by optional path, size and free-space rows.
        /// </summary>
        private DetailedInfo MoreInfo(DiskInfo info, string label)
        {
            DetailedInfo result = new DetailedInfo()
            {
                Caption = $"{label}",
                IsExpanded = false,
                IsInfoRow = false
            };
            // Interpolating an empty label gives a zero-length caption, which is replaced by the
            // localized fallback.
            if (result.Caption.Length == 0)
            {
                result.Caption = DD.Resources.Strings.Default_aspx.msg2712;
            }

            if (info.extraInfo.ContainsKey("ExtraInfoRaidKey"))
            {
                SetRaidExtraInfo(result, info);
                return result;
            }

            result.Children.Add(new DetailedInfo()
            {
                Caption = DD.Resources.Strings.Default_aspx.msg0055,
                Value = (info.fsType).ToString(),
                BorderLines = new Thickness(0, 0, 0, 1)
            });

            // The offset is shown as its raw number, not passed through StringFromSize like the
            // sizes are.
            result.Children.Add(new DetailedInfo()
            {
                Caption = DD.Resources.Strings.Default_aspx.msg0641,
                Value = (info.offset).ToString(),
                BorderLines = new Thickness(0, 0, 0, 1)
            });

            // Deep-scan results show DevicePath and all other volumes show VolumeDosPath, both
            // under the same caption; null or empty paths are left out.
            if (info.diskType == DiskType.DeepScan)
            {
                if (info.DevicePath != null && info.DevicePath.Length > 0)
                {
                    result.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg2489,
                        Value = (info.DevicePath),
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
            }
            else
            {
                if (info.VolumeDosPath != null && info.VolumeDosPath.Length > 0)
                {
                    result.Children.Add(new DetailedInfo()
                    {
                        Caption = DD.Resources.Strings.Default_aspx.msg2489,
                        Value = info.VolumeDosPath,
                        BorderLines = new Thickness(0, 0, 0, 1)
                    });
                }
            }

            if (info.size > 0)
            {
                result.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg0051,
                    Value = info.size.StringFromSize(),
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }

            // Free space is shown only when it differs from the size. For example, size 100 GB
            // with free 100 GB shows no row, while free 40 GB shows one.
            if (info.freeSize != info.size)
            {
                result.Children.Add(new DetailedInfo()
                {
                    Caption = DD.Resources.Strings.Default_aspx.msg0052,
                    Value = info.freeSize.StringFromSize(),
                    BorderLines = new Thickness(0, 0, 0, 1)
                });
            }

            // The file-system and offset rows are always present here, so there is always a last
            // row to trim.
            result.Children[result.Children.Count - 1].BorderLines = new Thickness(0, 0, 0, 0);
            return result;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Passes CurrentItem as the sender so the subscriber can match the window to its item.
            CloseEvent?.Invoke(this.CurrentItem, new EventArgs());
        }
    }
}

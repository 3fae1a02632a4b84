/*
 * Presents a file-type filter panel: the user picks a file group, then optionally one extension
 * inside it, and the choice is written into the shared filter object and applied. The constructor
 * builds the group list and preselects the entry matching the filter's current file type. On
 * showing, counts are refreshed from the session. Typing two or more characters rebuilds each
 * group's extension list by substring match. Selection handlers are detached around every
 * programmatic list change so that only user clicks apply a filter.
 */
#nullable disable

using System.Collections.ObjectModel;
using System;
using System.Windows;
using System.Windows.Controls;
using NortaRo;
using DD.classes;
using System.Linq;

namespace DD.UserControls
{
  public partial class FilterType : DD.Views.FilterBaseView
  {
    public static DependencyProperty ItemsCollectionProperty =
      DependencyProperty.Register(nameof(FileTypeCollection), typeof(ObservableCollection<FTypeItem>), typeof(FilterType));
   
    /// <summary>
    /// The empty default lets Clear() and Count() run on the extension list before any group has
    /// been selected.
    /// </summary>
    public static DependencyProperty FileExtCollectionProperty =
      DependencyProperty.Register(nameof(FileExtCollection), typeof(ObservableCollection<FTypeItem>), typeof(FilterType),
        new PropertyMetadata(new ObservableCollection<FTypeItem>()));
    /// <summary>
    /// Plain fields rather than dependency properties; changes are announced through
    /// OnPropertyChanged in the setters below.
    /// </summary>
    FTypeItem selectedType,selectedExt;

    public override void ShowingControl(object sender, EventArgs args)
    {
      base.ShowingControl(sender, args);
      // Also re-attaches the selection handlers that ResetControls detaches when the panel closes.
      UpdateControls();
    }

    public override void ClosingControl(object sender, EventArgs args)
    {
      base.ClosingControl(sender, args);
      ResetControls();
    }

    public override void ApplyAction(object sender, EventArgs args)
    {
      base.ApplyAction(sender, args);
    }

    /// <summary>
    /// Clears both selections and returns the filter fields to "no file type, no extension".
    /// </summary>
    public override void ResetAction(object sender, EventArgs args)
    {
      SelectedExt = null;
      SelectedType = null;
      this.FilterProperties.FileType = FileGroupType.Unknown;
      this.FilterProperties.Extension = null;
      this.FilterProperties.IsExtension = false;
      // A new collection is assigned instead of clearing, because after a search FileExtCollection
      // can be the same object as a group's Extensions list, and clearing would empty that list
      // too.
      FileExtCollection = new ObservableCollection<FTypeItem>();
      SearchControl.SearchTextValue = "";
    }

    public override void ResetControl(object sender, EventArgs args)
    {
      ResetAction(sender, args);
      base.ResetControl(sender, args);
    }

    public override void Init()
    {
      base.Init();
    }

    public FTypeItem SelectedType
    {
      get => selectedType;
      set
      {
        selectedType = value;
        OnPropertyChanged("SelectedType");
      }
    }
    
    public FTypeItem SelectedExt
    {
      get => selectedExt;
      set
      {
        selectedExt = value;
        OnPropertyChanged("SelectedExt");
      }
    }

    public ObservableCollection<FTypeItem> FileTypeCollection
    {
      get { return (ObservableCollection<FTypeItem>)GetValue(ItemsCollectionProperty); }
      set
      {
        SetValue(ItemsCollectionProperty, value);
        OnPropertyChanged("FileTypeCollection");
      }
    }

    public ObservableCollection<FTypeItem> FileExtCollection
    {
      get { return (ObservableCollection<FTypeItem>)GetValue(FileExtCollectionProperty); }
      set
      {
        SetValue(FileExtCollectionProperty, value);
        OnPropertyChanged("FileExtCollection");
      }
    }

    /// <summary>
    /// Each group is checked against FilterProperties.FileType as it is added, so whichever one
    /// matches becomes SelectedType.
    /// </summary>
    public FilterType(Views.FilterObject obj, ScanType scanType)
    {
      InitializeComponent();
      
      FilterProperties = obj;

      FileTypeCollection = new ObservableCollection<FTypeItem>();
      var ft = new FTypeItem();
      
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Images);
      ft.GroupType = FileGroupType.Images;
      ft.Icon = Utils.FindImageByName("FileIconPictures");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }
      
      ft = new FTypeItem();
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Video);
      ft.GroupType = FileGroupType.Video;
      ft.Icon = Utils.FindImageByName("FileIconVideo");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }
      
      ft = new FTypeItem();
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Audio);
      ft.GroupType = FileGroupType.Audio;
      ft.Icon = Utils.FindImageByName("FileIconAudio");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }

      // For audio scans only Images, Video and Audio are offered; the remaining four groups are
      // never added or preselected.
      if (scanType == ScanType.Audio) return;
      
      ft = new FTypeItem();
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Documents);
      ft.GroupType = FileGroupType.Documents;
      ft.Icon = Utils.FindImageByName("FileIconDocument");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }
      
      ft = new FTypeItem();
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Archive);
      ft.GroupType = FileGroupType.Archive;
      ft.Icon = Utils.FindImageByName("FileIconArchive");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }
      
      ft = new FTypeItem();
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Encrypted);
      ft.GroupType = FileGroupType.Encrypted;
      ft.Icon = Utils.FindImageByName("FileIconEncrypted");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }
      
      ft = new FTypeItem();
      ft.Label = Utils.FileGroupTypeToString(FileGroupType.Other);
      ft.GroupType = FileGroupType.Other;
      ft.Icon = Utils.FindImageByName("FileIconOther");
      FileTypeCollection.Add(ft);
      if (FilterProperties.FileType == ft.GroupType)
      {
        SelectedType = ft;
      }
    }

    // here we update the file type data
    private void UpdateControls()
    {
      // When search text is present, counts are refreshed first and search() then rebuilds the
      // extension lists. Otherwise the handlers are detached so that the rebinding does not apply
      // a filter.
      if (!string.IsNullOrEmpty(SearchControl.SearchTextValue))
      {
        UpdateTypesList();
        search(SearchControl.SearchTextValue);
      }
      else
      {
        lvExt.SelectionChanged -= lvExt_SelectionChanged;
        lvType.SelectionChanged -= lvType_SelectionChanged;
        UpdateTypesList();
        OnPropertyChanged("FileTypeCollection");
        lvExt.SelectionChanged += lvExt_SelectionChanged;
        lvType.SelectionChanged += lvType_SelectionChanged;
        // Replaying the type selection fills the extension list for a preselected group. Encrypted
        // is skipped because selecting it applies the filter at once.
        if (SelectedType != null && SelectedType.GroupType != FileGroupType.Encrypted)
        {
          lvType_SelectionChanged(lvType, null);
        }
      }
    }

    private void UpdateTypesList()
    {
      var items = FileTypeCollection;
      // Setting the property to null and back makes bound views re-read the collection and show
      // the new counts.
      FileTypeCollection = null;
      foreach (var item in items)
      {
        // Extension lists are only dropped when the search box is empty, so filtered lists from an
        // active search survive the refresh.
        if (SearchControl.txtSearch.Text.Length == 0)
        {
          item.Extensions = null;
        }
        
        // A later search() overwrites this total with the sum of matching extensions, which is why
        // UpdateControls calls this method before search().
        item.Count = SessionManager.shared.countForFileGroup(item.GroupType);
        // The stored group is re-selected only while the filter is active.
        if (FilterProperties.isActive)
        {
          if (item.GroupType == FilterProperties.FileType)
          {
            SelectedType = item;
          }
        }
      }
      FileTypeCollection = items;
      OnPropertyChanged("FileTypeCollection");
    }

    // ReSharper disable once InconsistentNaming
    private void ResetControls()
    {
      lvExt.SelectionChanged -= lvExt_SelectionChanged;
      lvType.SelectionChanged -= lvType_SelectionChanged;
      lvExt.SelectedIndex = -1;
    }

    // ReSharper disable once InconsistentNaming
    private void SearchTextView_TextChanged(object sender, RoutedEventArgs e)
    {
      var searchControl = sender as TextBox;

      // One character is not enough to search. For example, "m" resets everything, while "mp" runs
      // search("mp").
      if (searchControl.Text.Length > 1)
      {
        search(searchControl.Text);
        return;
      }
      
      // With fewer than two characters, the selection and every per-group extension list are
      // cleared, then the unfiltered view is rebuilt.
      SelectedType = null;
      FileExtCollection.Clear();
      OnPropertyChanged("FileExtCollection");
      FileExtCollection.Clear();
      foreach (var item in FileTypeCollection)
      {
        item.Extensions = null;
      }

      UpdateControls();
    }
    
    private void RestoreSelectedExt()
    {
      // Re-selects the extension saved in the filter by exact match. Both sides come from ToUpper
      // in this class, so values set here compare equal.
      if (FileExtCollection.Count() > 0 && !string.IsNullOrEmpty(FilterProperties.Extension))
      {
        var e = FileExtCollection.Where(a => a.Extension == FilterProperties.Extension);
        if (e.Count()>0) {
          var ext = e.First();
          if (ext != null)
          {
            lvExt.SelectedItem = ext;
          }
        }
      }
    }

    private void search(string s)
    {
      // Detached so that clearing the list and restoring the selection below do not re-apply the
      // filter.
      lvExt.SelectionChanged -= this.lvExt_SelectionChanged;
      lvType.SelectionChanged -= this.lvType_SelectionChanged;
      FileExtCollection.Clear();
      foreach (var item in FileTypeCollection)
      {
        item.Extensions = searchExt(item, s);
        // Every group's matches are stored on the item, but only the selected group's list is
        // displayed. The others are picked up when that group is clicked.
        if (SelectedType == item)
        {
          FileExtCollection = item.Extensions;
        }
      }
      RestoreSelectedExt();
      lvExt.SelectionChanged += this.lvExt_SelectionChanged;
      lvType.SelectionChanged += this.lvType_SelectionChanged;
    }

    private ObservableCollection<FTypeItem> searchExt(FTypeItem ft, string s)
    {
      var extCollection = new ObservableCollection<FTypeItem>();
      // Matching is a case-insensitive substring test. For example, "jp" matches "jpg" and "jpeg",
      // and the result items store "JPG" and "JPEG".
      var extForType = SessionManager.shared.extFor(ft.GroupType);
      if (extForType != null && extForType.Count() > 0)
      {
        // The group count is reset only when the group has known extensions, then summed over
        // matches, so a group with no matches shows 0. A group without extensions keeps its count
        // and gets an empty list.
        ft.Count = 0;
        foreach (string ext in extForType)
        {
          if (ext.ToLower().Contains(s.ToLower()))
          {
            var extItem = new FTypeItem();
            extItem.Label = extItem.Extension = ext.ToUpper();
            extItem.GroupType = ft.GroupType;
            extItem.Count = SessionManager.shared.countForFileExt(ext);
            extItem.Icon = ft.Icon;
            ft.Count += extItem.Count;
            extCollection.Add(extItem);
          }
        }
      }
      return extCollection;
    }

    private void lvExt_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      try
      {
        // A cleared selection, such as SelectedIndex set to -1, is ignored rather than resetting
        // the filter.
        if (lvExt == null || lvExt.SelectedItem == null)
        {
          return;
        }
        SelectedExt = (FTypeItem)lvExt.SelectedItem;
            
        if (SelectedExt == null)
        {
          ResetAction(sender,e);
          return;
        }
        // The group comes from SelectedType, so an extension click needs a selected group. Any
        // exception in this block is logged rather than propagated.
        FilterProperties.FilterTitle = SelectedExt.Extension.ToUpper();
        FilterProperties.FileType = SelectedType.GroupType;
        FilterProperties.Extension = SelectedExt.Extension;
        FilterProperties.IsExtension = true;
        FilterProperties.ActiveIcon = Utils.GetFilterActiveIcon(SelectedType.GroupType);
        FilterProperties.isActive = true;
        ApplyAction(this, e);
      }
      catch (Exception ex)
      {
        Logger.Info("ListViewExt SelectionChanged: {0}", ex.Message);
      }
    }

    private void lvType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Detached while the extension list is replaced, so that list changes do not apply a filter.
      // SelectedExt is set on the property only, not on lvExt.
      lvExt.SelectionChanged -= lvExt_SelectionChanged;
      if (lvType.SelectedItem != null)
      {
        SelectedType = (FTypeItem)lvType.SelectedItem;
        
        // Search results take priority over the full extension list from the session.
        if (SelectedType.Extensions != null)
        {
          FileExtCollection = SelectedType.Extensions;
        }
        else
        {
          
          FileExtCollection = new ObservableCollection<FTypeItem>();
          var ext = SessionManager.shared.extFor(SelectedType.GroupType);
          SelectedExt = null;
          // Encrypted has no extension step: choosing the group applies the filter immediately
          // with no extension.
          if (SelectedType.GroupType == FileGroupType.Encrypted)
          {
            FilterProperties.FilterTitle = SelectedType.Label;
            FilterProperties.FileType = SelectedType.GroupType;
            FilterProperties.Extension = null;
            FilterProperties.IsExtension = false;
            FilterProperties.ActiveIcon = Utils.GetFilterActiveIcon(SelectedType.GroupType);
            FilterProperties.isActive = true;
            ApplyAction(this, e);
          }
          else if (ext != null && ext.Count() > 0)
          {
            foreach (string extFor in ext)
            {
              FTypeItem extItem = new FTypeItem();
              extItem.Label = extItem.Extension = extFor.ToUpper();
              extItem.GroupType = SelectedType.GroupType;
              extItem.Count = SessionManager.shared.countForFileExt(extFor);
              extItem.Icon = SelectedType.Icon;
              FileExtCollection.Add(extItem);
              // A case-insensitive comparison marks the extension already stored in the filter as
              // SelectedExt.
              if (FilterProperties.FileType == extItem.GroupType &&
                  FilterProperties.Extension != null &&
                  FilterProperties.Extension.ToUpper() == extItem.Extension.ToUpper())
              {
                SelectedExt = extItem;
              }
            }
          }
        }
      }
      // Re-attached on every path, including when no group is selected.
      lvExt.SelectionChanged += lvExt_SelectionChanged;
    }
  }
}

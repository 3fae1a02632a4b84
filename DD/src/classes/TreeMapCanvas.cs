/*
 * Lays out one tile view per treemap tile on a canvas, taking tile rectangles from a TileCreator
 * built over DataList and sized to the canvas's actual width and height. Each view is cached on
 * its folder or file object through ViewObject, so later layouts reuse it instead of building a
 * new one. UpdateTiles rebuilds the children at once. ReloadWithAnimation keeps existing views and
 * animates them to their new frames, adds views for new tiles, and then drops views whose data no
 * longer has a tile. Event handlers stored in dependency properties are attached to each view when
 * it is created.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;
using NortaRo;
using DD.Views;

namespace DD.classes
{
  public class TreeMapCanvas : System.Windows.Controls.Canvas
  {
    /// <summary>
    /// Holds the most recently constructed canvas; a later canvas replaces an earlier one here.
    /// </summary>
    public static TreeMapCanvas Instance { get; private set; }

    public TreeMapCanvas()
    {
      TreeMapCanvas.Instance = this;
      LargeFilesMode = false;
    }

    /// <summary>
    /// Copied to the TileCreator before each layout in UpdateTiles and ReloadWithAnimation.
    /// </summary>
    public bool AlwaysRescale { get; set; }

    public TileCreator TileCreator { get; set; }
    /// <summary>
    /// Holds the layout from the last UpdateTiles or ReloadWithAnimation. Clear keeps only the
    /// children whose data object appears here.
    /// </summary>
    public List<RhombTile> tiles { get; set; }
    public ExistingFolder DataList { get; set; }

    public static DependencyProperty DragPreviewControlProperty =
        DependencyProperty.Register("DragPreviewControl", typeof(DragPreview), typeof(TreeMapCanvas));
    public DragPreview DragPreviewControl
    {
      get { return (DragPreview)GetValue(DragPreviewControlProperty); }
      set { SetValue(DragPreviewControlProperty, value); }
    }

    public static DependencyProperty OverlayCanvasProperty =
        DependencyProperty.Register("OverlayCanvas", typeof(System.Windows.Controls.Canvas), typeof(TreeMapCanvas));
    public System.Windows.Controls.Canvas OverlayCanvas
    {
      get { return (System.Windows.Controls.Canvas)GetValue(OverlayCanvasProperty); }
      set { SetValue(OverlayCanvasProperty, value); }
    }

    public static DependencyProperty LargeFilesModeProperty =
        DependencyProperty.Register("LargeFilesMode", typeof(bool), typeof(TreeMapCanvas));
    public bool LargeFilesMode
    {
      get { return (bool)GetValue(LargeFilesModeProperty); }
      set { SetValue(LargeFilesModeProperty, value); }
    }

    public static DependencyProperty DropPanelProperty =
        DependencyProperty.Register("DropPanel", typeof(System.Windows.Controls.Panel), typeof(TreeMapCanvas));
    public Panel DropPanel
    {
      get { return (Panel)GetValue(DropPanelProperty); }
      set { SetValue(DropPanelProperty, value); }
    }

    /// <summary>
    /// The handler properties below are read only in CreateTileView, so changing one affects only
    /// views created afterwards, not views already on the canvas.
    /// </summary>
    public static readonly DependencyProperty MouseDoubleClickEventProperty =
      DependencyProperty.RegisterAttached("MouseDoubleClickEvent", typeof(System.Windows.Input.MouseEventHandler), typeof(TreeMapCanvas));
    public MouseEventHandler MouseDoubleClickEvent
    {
      get { return (MouseEventHandler)GetValue(MouseDoubleClickEventProperty); }
      set { SetValue(MouseDoubleClickEventProperty, value); }
    }

    public static readonly DependencyProperty ToolTipOpeningEventProperty =
        DependencyProperty.RegisterAttached("ToolTipOpeningEvent", typeof(System.EventHandler), typeof(TreeMapCanvas));
    public EventHandler ToolTipOpeningEvent
    {
      get { return (EventHandler)GetValue(ToolTipOpeningEventProperty); }
      set { SetValue(ToolTipOpeningEventProperty, value); }
    }

    public static readonly DependencyProperty SelectionChangedEventProperty =
        DependencyProperty.RegisterAttached("SelectionChangingEvent", typeof(System.EventHandler), typeof(TreeMapCanvas));
    public EventHandler SelectionChangingEvent
    {
      get { return (EventHandler)GetValue(SelectionChangedEventProperty);  }
      set { SetValue(SelectionChangedEventProperty, value); }
    }

    public static readonly DependencyProperty ResetSelectionEventProperty =
        DependencyProperty.RegisterAttached("ResetSelectionEvent", typeof(System.EventHandler), typeof(TreeMapCanvas));
    public EventHandler ResetSelectionEvent
    {
      get { return (EventHandler)GetValue(ResetSelectionEventProperty); }
      set { SetValue(ResetSelectionEventProperty, value); }
    }

    public static readonly DependencyProperty DragBeginEventProperty =
        DependencyProperty.RegisterAttached("DragBeginEvent", typeof(System.EventHandler), typeof(TreeMapCanvas));
    public EventHandler DragBeginEvent
    {
      get { return (EventHandler)GetValue(DragBeginEventProperty); }
      set { SetValue(DragBeginEventProperty, value); }
    }

    public static readonly DependencyProperty DropStateChangeEventProperty =
        DependencyProperty.RegisterAttached("DropStateChangeEvent", typeof(System.EventHandler), typeof(TreeMapCanvas));
    public EventHandler DropStateChangeEvent
    {
      get { return (EventHandler)GetValue(DropStateChangeEventProperty); }
      set { SetValue(DropStateChangeEventProperty, value); }
    }

    public static readonly DependencyProperty DragCompleteEventProperty =
        DependencyProperty.RegisterAttached("DragCompleteEvent", typeof(System.EventHandler), typeof(TreeMapCanvas));
    public EventHandler DragCompleteEvent
    {
      get { return (EventHandler)GetValue(DragCompleteEventProperty); }
      set { SetValue(DragCompleteEventProperty, value); }
    }

    public static readonly DependencyProperty MouseEnterEventProperty =
      DependencyProperty.RegisterAttached("MouseEnterEvent", typeof(System.Windows.Input.MouseEventHandler), typeof(TreeMapCanvas));
    public MouseEventHandler MouseEnterEvent
    {
      get { return (MouseEventHandler)GetValue(MouseEnterEventProperty); }
      set { SetValue(MouseEnterEventProperty, value); }
    }

    public static readonly DependencyProperty MouseLeaveEventProperty =
        DependencyProperty.RegisterAttached("MouseLeaveEvent", typeof(System.Windows.Input.MouseEventHandler), typeof(TreeMapCanvas));
    public MouseEventHandler MouseLeaveEvent
    {
      get { return (MouseEventHandler)GetValue(MouseLeaveEventProperty); }
      set { SetValue(MouseLeaveEventProperty, value); }
    }


    public void UpdateTiles()
    {
      // With no data, the current children are left as they are.
      if (DataList == null)
        return;

      // Children are cleared before layout, so views reused from the cache can be added again
      // below.
      Children.Clear();
      // The creator is built once and is afterwards only handed the new data.
      if (TileCreator == null)
        TileCreator = new TileCreator(DataList);
      else
        TileCreator.SetData(DataList);

      TileCreator.AlwaysRescale = AlwaysRescale;

      // The size comes from ActualWidth and ActualHeight, which are zero before the canvas has
      // been laid out.
      tiles = TileCreator.CreateTiles(this.ActualWidth, this.ActualHeight);
      foreach (RhombTile t in tiles)
      {
        TileView tileView = CreateTileView(t);
        try
        {
          this.Children.Add(tileView);
        }
        catch (System.Exception ex)
        {
          // A failed add leaves the canvas empty instead of partly filled, and the error is
          // logged.
          this.Children.Clear();
          Logger.Info("UpdateTiles: {0}", ex.ToString());
          return;
        }
      }
    }

    /// <summary>
    /// Only folder and file objects hold a view. Any other object is ignored, so no view is cached
    /// for it.
    /// </summary>
    private void SetViewToFSObject(TileView view, Object obj)
    {
      ExistingFolder dir = obj as ExistingFolder;
      if (dir != null)
        dir.ViewObject = view;

      ExistingFile file = obj as ExistingFile;
      if (file != null)
        file.ViewObject = view;
    }

    /// <summary>
    /// Returns null for null, for any object that is neither a folder nor a file, and for a cached
    /// view that is not a TileView.
    /// </summary>
    static public TileView GetViewForFSObject(Object obj)
    {
      if (obj == null)
        return null;

      TileView view = null;
      ExistingFolder dir = obj as ExistingFolder;
      if (dir != null)
        view = dir.ViewObject as TileView;

      ExistingFile file = obj as ExistingFile;
      if (file != null)
        view = file.ViewObject as TileView;

      return view;
    }

    public TileView CreateTileView(object DataObject)
    {
      TileView view = new TileView();
      view.SelectionItemChangedEvent += SelectionChangingEvent;
      view.ResetSelectionEvent += ResetSelectionEvent;
      view.ToolTipOpeningEvent += ToolTipOpeningEvent;

      view.DragBeginEvent += DragBeginEvent;
      view.DragCompleteEvent += DragCompleteEvent;
      view.DropStateChangeEvent += DropStateChangeEvent;

      view.MouseEnter += MouseEnterEvent;
      view.MouseLeave += MouseLeaveEvent;
      view.MouseDoubleClickEvent += MouseDoubleClickEvent;
      
      // The new view is cached on its data object, so GetViewForFSObject finds it in the next
      // layout.
      SetViewToFSObject(view, DataObject);
      return view;
    }

    private TileView CreateTileView(RhombTile tile)
    {
      // A cached view is taken out of Children, so the caller can add it again without it being in
      // the collection twice.
      TileView view = GetViewForFSObject(tile.DataObject);
      if (view == null)
        view = CreateTileView(tile.DataObject);
      else
        this.Children.Remove(view);
      
      // After UpdateFrame, FrameSize and FramePoint give the view's size and its canvas position.
      view.UpdateFrame(tile.nLeft, tile.nTop, tile.nWidth, tile.nHeight);
      view.Width =  view.FrameSize.Width;
      view.Height = view.FrameSize.Height;

      view.DataObject = tile.DataObject as AbstractFSObject;
      Canvas.SetLeft(view, view.FramePoint.X);
      Canvas.SetTop(view, view.FramePoint.Y);

      return view;
    }

    private TileView FindView(RhombTile tile)
    {
      // Data objects are compared by reference, and every child is cast to TileView, so the canvas
      // must hold only tile views.
      foreach (TileView view in this.Children)
      {
        if (view.DataObject == tile.DataObject)
          return view;
      }
      return null;
    }

    private void Clear()
    {
      // Walking backwards lets RemoveAt run without shifting the children still to be visited.
      for (int i = Children.Count-1; i >= 0; i--)
      {
        TileView tileView = Children[i] as TileView;        
        // A child whose data object has no tile in the new layout is detached from its data and
        // removed. When tiles is null, every child is removed.
        if (tiles?.Find(x => x.DataObject == tileView.DataObject) == null)
        {
          tileView.DataObject = null;
          this.Children.RemoveAt(i);
        }
      }
    }

    public void ReloadWithAnimation()
    {
      // New list
      if (TileCreator == null)
          TileCreator = new TileCreator(DataList);

      TileCreator.AlwaysRescale = AlwaysRescale;

      tiles = TileCreator.CreateTiles(this.ActualWidth, this.ActualHeight);
      foreach (RhombTile t in tiles)
      {
        // A view already on the canvas is animated to its new frame. Otherwise a cached or new
        // view is placed directly and added.
        TileView view = FindView(t);
        if(view == null)
        {
          view = CreateTileView(t);
          this.Children.Add(view);
        }
        else
        {
          RunAnimation(view, t);
        }
      }

      // Clear runs after the new tiles are assigned, so it compares the children against the new
      // layout.
      Clear();
    }

    private void RunAnimation(TileView tileView, RhombTile tile)
    {
      tileView.UpdateFrame(tile.nLeft, tile.nTop, tile.nWidth, tile.nHeight);

      // Width and position animate from oFrameSize and oFramePoint, and height from the view's
      // current Height, all to the frame just set by UpdateFrame.
      var anim1 = CreateDoubleAnimation(tileView.oFrameSize.Width, tileView.FrameSize.Width);
      Storyboard.SetTargetProperty(anim1, new PropertyPath(Rectangle.WidthProperty));

      var anim2 = CreateDoubleAnimation(tileView.Height, tileView.FrameSize.Height);
      Storyboard.SetTargetProperty(anim2, new PropertyPath(Rectangle.HeightProperty));

      var anim3 = CreateDoubleAnimation(tileView.oFramePoint.X, tileView.FramePoint.X);
      Storyboard.SetTargetProperty(anim3, new PropertyPath(Canvas.LeftProperty));

      var anim4 = CreateDoubleAnimation(tileView.oFramePoint.Y, tileView.FramePoint.Y);
      Storyboard.SetTargetProperty(anim4, new PropertyPath(Canvas.TopProperty));

      Storyboard storyboard = new Storyboard();
      storyboard.FillBehavior = FillBehavior.HoldEnd;
      storyboard.Children.Add(anim1);
      storyboard.Children.Add(anim3);
      storyboard.Children.Add(anim2);
      storyboard.Children.Add(anim4);
      
      // HoldEnd keeps the animated values. The local values are set to the same targets and the
      // animations are then removed, so later local changes take effect.
      storyboard.Completed += new EventHandler((s, args) =>
      {
        tileView.Width = tileView.FrameSize.Width;
        tileView.Height = tileView.FrameSize.Height;
        Canvas.SetLeft(tileView, tileView.FramePoint.X);
        Canvas.SetTop(tileView, tileView.FramePoint.Y);
        tileView.BeginAnimation(Rectangle.WidthProperty, null);
        tileView.BeginAnimation(Rectangle.HeightProperty, null);
        tileView.BeginAnimation(Canvas.LeftProperty, null);
        tileView.BeginAnimation(Canvas.TopProperty, null);
      });

      // No target is named on the animations, so Begin applies them all to tileView itself.
      storyboard.Begin(tileView);
    }

    static public DoubleAnimation CreateDoubleAnimation(double from, double to)
    {
      // The default duration is 600 milliseconds.
      return CreateDoubleAnimation(from, to, 600);
    }

    static public DoubleAnimation CreateDoubleAnimation(double from, double to, double duration)
    {
      try
      {
        // Infinite endpoints are logged and replaced with 0, so the animation runs from or to zero
        // instead.
        if (from == Double.PositiveInfinity || from == Double.NegativeInfinity)
        {
          Logger.Info("CreateDoubleAnimation::From: {0}", from.ToString());
          from = 0;
        }
        if (to == Double.PositiveInfinity || to == Double.NegativeInfinity)
        {
          Logger.Info("CreateDoubleAnimation::To: {0}", to.ToString());
          to = 0;
        }

        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(duration));
        // The first tenth of the duration speeds up, and the remaining nine tenths slow down
        // toward the target.
        anim.AccelerationRatio = 0.1;
        anim.DecelerationRatio = 0.9;
        return anim;
      }
      catch (Exception ex)
      {
        // Any exception from building the animation is logged, and null is returned.
        Logger.Info("CreateDoubleAnimation::From/To: {0}/{1}  exception: {2}", from.ToString(), to.ToString(), ex.Message);
      }
      return null;
    }
  }
}

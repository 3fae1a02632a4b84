/*
 * Keeps a window's top, left, height, width and state. They are read from the registry under names
 * prefixed by the window name and an underscore, and written back by Save. Each constructor loads
 * the values, clamps the size to the virtual screen, and then moves the window into view. This
 * order lets MoveIntoView work with the clamped size.
 */
using System;
using NortaRo;
using System.Windows;

namespace DD.classes
{

    public class UserPreferences
  {
    static public int SortCount { get { return 8; } }

    // Properties
    private double _windowTop;
    public double WindowTop { get { return _windowTop; } set { _windowTop = value; } }
    private double _windowLeft;
    public double WindowLeft { get { return _windowLeft; } set { _windowLeft = value; } }
    private double _windowHeight;
    public double WindowHeight { get { return _windowHeight; } set { _windowHeight = value; } }
    private double _windowWidth;
    public double WindowWidth { get { return _windowWidth; } set { _windowWidth = value; } }
    private WindowState _windowState;
    public WindowState WindowState { get { return _windowState; } set { _windowState = value; } }
    
    private string WindowName { get; set; }

    public UserPreferences()
    {
      WindowName = "";
      Load();
      SizeToFit();
      MoveIntoView();
    }

    public UserPreferences(string wName)
    {
      WindowName = wName;
      Load();
      SizeToFit();
      MoveIntoView();
    }

    public UserPreferences(string wName, double w, double h)
    {
      WindowName = wName;
      Load(w, h);
      SizeToFit();
      MoveIntoView();
    }

    public void SizeToFit()
    {
      // Avoid scenario where window is bigger than the monitor  
      if (_windowHeight > SystemParameters.VirtualScreenHeight)
        _windowHeight = SystemParameters.VirtualScreenHeight;

      if (_windowWidth > SystemParameters.VirtualScreenWidth)
        _windowWidth = SystemParameters.VirtualScreenWidth;
    }

    public void MoveIntoView()
    {
      // Avoid scenario where window is off the monitor (in its entirety)
      if (_windowTop + (_windowHeight / 2) > SystemParameters.VirtualScreenHeight)
        _windowTop = SystemParameters.VirtualScreenHeight - _windowHeight;

      // With a virtual width of 1920 and a width of 1250, a left of 1400 puts the centre at 2025,
      // so left becomes 670 and the window ends at the right edge.
      if (_windowLeft + (_windowWidth / 2) > SystemParameters.VirtualScreenWidth)
        _windowLeft = SystemParameters.VirtualScreenWidth - _windowWidth;

      // These run last, so a shift above that goes below zero is raised back to 0.
      if (_windowTop < 0)
        _windowTop = 0;

      if (_windowLeft < 0)
        _windowLeft = 0;
    }

    private void Load()
    {
      // Default size when nothing is stored: 1250 wide and 680 high.
      Load(1250, 680);
    }

    private void Load(double w, double h)
    {
      // A failure stops loading and keeps whatever values were read before it; nothing is
      // reported.
      try
      {
        string name = WindowName;
        // A name "Main" gives keys such as "Main_WindowTop", while an empty name gives plain
        // "WindowTop".
        if (name.Length > 0)
          name += "_";

        _windowTop = RegistryHelper.GetIntValue(name + "WindowTop", 0);
        _windowLeft = RegistryHelper.GetIntValue(name + "WindowLeft", 0);
        _windowHeight = RegistryHelper.GetIntValue(name + "WindowHeight", (int)h);
        _windowWidth = RegistryHelper.GetIntValue(name + "WindowWidth", (int)w);
        _windowState = (WindowState)RegistryHelper.GetIntValue(name + "WindowState", (int)WindowState.Normal);

        // A stored position of 0,0, which is also the default when nothing is stored, centres the
        // window on the primary screen. For example, a 1920 by 1080 screen with a 1250 by 680
        // window gives left 335 and top 200.
        if (_windowTop == 0 && _windowLeft == 0)
        {
          double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
          double screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
          double windowWidth = _windowWidth;
          double windowHeight = _windowHeight;
          _windowLeft = (screenWidth / 2) - (windowWidth / 2);
          _windowTop = (screenHeight / 2) - (windowHeight / 2);
        }
      }
      catch (Exception)
      {
      }
    }

    public void Save()
    {
      // Nothing is saved while minimized, so the next load returns the last non-minimized state.
      if (_windowState != WindowState.Minimized)
      {
        try
        {
          string name = WindowName;
          if (name.Length > 0)
            name += "_";

          RegistryHelper.SaveIntValue((int)_windowState, name + "WindowState");

          // Bounds are saved only in the normal state, so a maximized window keeps its last normal
          // bounds. The doubles are truncated to int.
          if (_windowState == WindowState.Normal)
          {
            RegistryHelper.SaveIntValue((int)_windowTop, name + "WindowTop");
            RegistryHelper.SaveIntValue((int)_windowLeft, name + "WindowLeft");
            RegistryHelper.SaveIntValue((int)_windowHeight, name + "WindowHeight");
            RegistryHelper.SaveIntValue((int)_windowWidth, name + "WindowWidth");
          }
        }
        catch (Exception)
        {
        }
      }
    }
  }
}

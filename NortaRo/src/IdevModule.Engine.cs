using System;
using System.IO;

namespace NortaRo
{
  public static partial class IdevModule
  {
    /// <summary>
    /// Prepares the iOS module: the workspace folder for the files a scan extracts (a folder under
    /// the temporary folder when none is given). Backups can always be read; devices need the
    /// device service, which the host provides (see stubs/native/ios.detection).
    /// </summary>
    public static bool Initialize(string workspace)
    {
      try
      {
        if (string.IsNullOrEmpty(workspace))
        {
          workspace = Path.Combine(Path.GetTempPath(), "NortaRo-iOS");
        }
        Directory.CreateDirectory(workspace);
        m_wspace = workspace;
        m_ready = true;
        m_message = "";
      }
      catch (Exception e)
      {
        m_ready = false;
        m_message = e.Message;
      }
      return m_ready;
    }
  }
}

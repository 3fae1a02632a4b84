/*
 * Read-only initialization status: not ready, with a not-attempted message and an empty workspace
 * path, until other code sets these fields.
 */
using System.Runtime.InteropServices;

namespace NortaRo
{
  public static partial class IdevModule
  {
    private static string m_message = "Initialization was not attempted.";

    private static string m_wspace = "";

    private static bool m_ready;

    public static bool IsReady
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return m_ready;
      }
    }

    public static string ErrorMessage
    {
      get
      {
        return m_message;
      }
    }

    public static string WorkspacePath
    {
      get
      {
        return m_wspace;
      }
    }
  }
}

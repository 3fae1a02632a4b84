/*
 * Builds localized password prompts for a backup and for notes, then asks through the scanner's
 * askPassword delegate. Backup and notes keep separate attempt counters, and the title helpers use
 * those counters to choose between a first-time and a retry title. A stored backup password is
 * handed back once without a prompt. After that, every call prompts the user.
 */
using System;

namespace NortaRo;

public class IdevPasswordWorkflow
{
	/// <summary>
	/// Stage 0 means no backup request has been answered yet. 1 means the stored password was
	/// returned, and 2 means the user was prompted.
	/// </summary>
	private int m_stage;

	private int m_attempts;

	private string m_password;

	private int m_notesAttempts;

	public string AskForBackupPassword(Scanner scanner, DiskInfo disk)
	{
		// The stored password is reused only on the very first request. A second request, for
		// example after a wrong password, moves on to a prompt.
		if (m_stage == 0 && m_password != null)
		{
			m_stage = 1;
			return m_password;
		}
		m_stage = 2;
		// Only prompted attempts are counted, so the first prompt sees m_attempts == 1 and gets
		// the first-time title.
		m_attempts++;
		var askPassword = scanner.askPassword;
		var buttons = GetButtons();

		var informativeForBackup = GetInformativeForBackup(disk);
		var titleForBackup = GetTitleForBackup();
		// Whatever the user answers, null included, replaces the stored password.
		m_password = askPassword(titleForBackup, informativeForBackup, buttons);
		GC.KeepAlive(this);
		return m_password;
	}

	public string GetTitleForBackup()
	{
		string firstTitle = Localizer.LocalizeString("msg2240");
		string retryTitle = Localizer.LocalizeString("msg3691");

		GC.KeepAlive(this);
		// Any count other than 1 picks the retry title, including 0 when this is called before any
		// prompt.
		return (m_attempts != 1) ? retryTitle : firstTitle;
	}

	public string GetInformativeForBackup(DiskInfo disk)
	{
		if (disk.diskType == DiskType.DTIOS)
		{
			string informative = Localizer.LocalizeString("msg2241");
			
			GC.KeepAlive(this);
			return informative;
		}
		// Disks that are not iOS get no explanatory text.
		return string.Empty;
	}

	public string AskForNotesPassword(Scanner scanner, DiskInfo disk)
	{
		// The notes counter is raised before the title is built, so the first notes prompt gets
		// the first-time title.
		m_notesAttempts++;
		
		var askPassword = scanner.askPassword;
		
		var buttons = GetButtonsForNotes();
		var notesForBackup = GetInformativeForNotes();
		var titleNotesForBackup = GetTitleForNotes();
		
		var password = askPassword(titleNotesForBackup, notesForBackup, buttons);
		
		GC.KeepAlive(this);
		return password;
	}

	public string GetTitleForNotes()
	{
		string firstTitle = Localizer.LocalizeString("msg2344");
		string retryTitle = Localizer.LocalizeString("msg3693");

		GC.KeepAlive(this);
		return (m_notesAttempts != 1) ? retryTitle : firstTitle;
	}

	public string GetInformativeForNotes()
	{
		string informative = Localizer.LocalizeString("msg2359");

		GC.KeepAlive(this);
		return informative;
	}

	public string[] GetButtonsForNotes()
	{
		string ok = Localizer.LocalizeString("msgok");
		string cancel = Localizer.LocalizeString("msg2358");

		var array = new string[2] { ok, cancel };
		GC.KeepAlive(this);
		return array;
	}

	public string[] GetButtons()
	{
		string ok = Localizer.LocalizeString("msgok");
		string cancel = Localizer.LocalizeString("msgcancel");

		var array = new string[2] { ok, cancel };
		GC.KeepAlive(this);
		return array;
	}

	public void LoadFromVault(string udid)
	{
		// Clears any stored password, so the next backup request prompts.
		m_password = null;
	}

	public void SaveIntoVault(string udid)
	{
	}
}

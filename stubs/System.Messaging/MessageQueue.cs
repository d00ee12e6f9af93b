// Stand-in for MSMQ and its client System.Messaging, which this machine lacks. Each private
// queue is a file in the folder msmq under the temporary directory, named by the queue's name
// lower-cased, with a line for each SetPermissions call and one for UseJournalQueue.
using System;
using System.IO;

namespace System.Messaging
{
	/// <summary>
	/// A private queue kept as a file.
	/// </summary>
	public class MessageQueue
	{
		private string filePath;

		public MessageQueue(string path)
		{
			this.filePath = FilePath(path);
		}

		/// <summary>
		/// The queue's file: queue names are case-insensitive, so the name is lower-cased.
		/// </summary>
		private static string FilePath(string path)
		{
			string name = path.Substring(path.LastIndexOf('\\') + 1).ToLowerInvariant();
			return Path.Combine(Path.Combine(Path.GetTempPath(), "msmq"), name);
		}

		public static bool Exists(string path)
		{
			return File.Exists(FilePath(path));
		}

		public static MessageQueue Create(string path)
		{
			string filePath = FilePath(path);
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			// As in MSMQ, a queue that exists already can't be created again.
			File.Open(filePath, FileMode.CreateNew).Close();
			return new MessageQueue(path);
		}

		public static void Delete(string path)
		{
			File.Delete(FilePath(path));
		}

		public void SetPermissions(string user, MessageQueueAccessRights rights, AccessControlEntryType entryType)
		{
			File.AppendAllText(this.filePath, entryType + " " + rights + " " + user + Environment.NewLine);
		}

		public bool UseJournalQueue
		{
			set
			{
				File.AppendAllText(this.filePath, "UseJournalQueue " + value + Environment.NewLine);
			}
		}

		/// <summary>
		/// Every change is written at once, so there is nothing left to release.
		/// </summary>
		public void Close()
		{
		}
	}

	[Flags]
	public enum MessageQueueAccessRights
	{
		DeleteMessage = 1,
		PeekMessage = 2,
		ReceiveMessage = 4,
		WriteMessage = 8,
		DeleteJournalMessage = 16,
		GetQueueProperties = 32,
		FullControl = DeleteMessage | PeekMessage | ReceiveMessage | WriteMessage | DeleteJournalMessage | GetQueueProperties
	}

	public enum AccessControlEntryType
	{
		Allow
	}

	/// <summary>
	/// Only the installer's field types use it.
	/// </summary>
	public class MessageQueueInstaller
	{
	}
}

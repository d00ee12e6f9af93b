/*
 * Runs Setup.Main end to end against a fresh target directory laid out like an installed product
 * and checks what the install leaves behind. It checks the queue files that the MessageQueue class
 * writes under the temporary folder's msmq directory, the rewritten configuration files, and a
 * services marker in Bin. The constructor copies the Config tree and the batch file from the
 * test's output folder and picks random queue names. Dispose removes the queue files, the registry
 * key and the target directory, so each test starts from nothing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace NeoSpecialSetup.Tests
{
	/// <summary>
	/// The custom action's jobs, run through example's Setup on a target directory laid as the
	/// setup lays it. The jobs share the registry key and the queue folder, so the tests stay in
	/// this one class, whose tests xunit runs one at a time.
	/// </summary>
	public class SetupTests : IDisposable
	{
		/// <summary>
		/// xunit builds a new instance for each test, so every test gets its own random target
		/// directory.
		/// </summary>
		private string targetDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string[] queueNames;

		public SetupTests()
		{
			// The random name without its extension, such as "abcdefgh", gives queue names like
			// "request-abcdefgh" that are lower-case already; QueueFile does not lower-case as
			// MessageQueue.FilePath does, so the two paths match only for such names.
			string suffix = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
			this.queueNames = new string[] { "request-" + suffix, "process-" + suffix, "response-" + suffix, "info-" + suffix, "abort-" + suffix, "log-" + suffix };
			// Trimming the separator keeps it at the front of the Substring below: with "C:\t\bin"
			// as the source, "C:\t\bin\Config\a.config" becomes the target directory plus
			// "\Config\a.config".
			string sourceDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
			foreach (string sourceFile in Directory.GetFiles(Path.Combine(sourceDirectory, "Config"), "*", SearchOption.AllDirectories))
			{
				string targetFile = this.targetDirectory + sourceFile.Substring(sourceDirectory.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
				File.Copy(sourceFile, targetFile);
			}
			Directory.CreateDirectory(Path.Combine(this.targetDirectory, "Bin"));
			File.Copy(Path.Combine(sourceDirectory, "NeoSetupInstallServices.bat"), Path.Combine(this.targetDirectory, "Bin", "NeoSetupInstallServices.bat"));
		}

		public void Dispose()
		{
			foreach (string queueName in this.queueNames)
				File.Delete(this.QueueFile(queueName));
			// With false, a key that an uninstall or rollback already deleted raises no error.
			Registry.LocalMachine.DeleteSubKeyTree(Setup.RegistryKeyPath, false);
			Directory.Delete(this.targetDirectory, true);
		}

		private int Install()
		{
			// Setup strips the leading slash and splits at the first '=', so these keys become the
			// context parameters it copies into the registry.
			return Setup.Main(new string[] {
				"/setupDir=" + this.targetDirectory,
				"/mqNameRequest=" + this.queueNames[0],
				"/mqNameProcess=" + this.queueNames[1],
				"/mqNameResponse=" + this.queueNames[2],
				"/mqNameInfo=" + this.queueNames[3],
				"/mqNameAbort=" + this.queueNames[4],
				"/mqNameLog=" + this.queueNames[5] });
		}

		/// <summary>
		/// Takes the bare queue name, not a ".\private$\" path, because that is what the tests
		/// hold.
		/// </summary>
		private string QueueFile(string queueName)
		{
			return Path.Combine(Path.GetTempPath(), "msmq", queueName);
		}

		private string ServicesMarker
		{
			get { return Path.Combine(this.targetDirectory, "Bin", "services.installed"); }
		}

		[Fact]
		public void InstallCreatesQueuesRewritesConfigurationAndInstallsServices()
		{
			Assert.Equal(0, this.Install());

			// Lines are written as entry type, rights and user; the full flag set prints as
			// FullControl because it has its own name.
			string owner = "Allow FullControl " + Environment.UserName;
			Assert.Equal(new[] { owner, "Allow ReceiveMessage SYSTEM" }, File.ReadAllLines(this.QueueFile(this.queueNames[0])));
			// A rights value that matches no single name prints as its flags joined by commas:
			// 1|4|8|16 gives this line.
			Assert.Equal(new[] { owner, "Allow DeleteMessage, ReceiveMessage, WriteMessage, DeleteJournalMessage SYSTEM", "UseJournalQueue True" }, File.ReadAllLines(this.QueueFile(this.queueNames[1])));
			Assert.Equal(new[] { owner, "Allow WriteMessage SYSTEM" }, File.ReadAllLines(this.QueueFile(this.queueNames[2])));
			Assert.Equal(new[] { owner, "Allow ReceiveMessage SYSTEM" }, File.ReadAllLines(this.QueueFile(this.queueNames[3])));
			Assert.Equal(new[] { owner, "Allow ReceiveMessage SYSTEM" }, File.ReadAllLines(this.QueueFile(this.queueNames[4])));
			Assert.Equal(new[] { owner, "Allow DeleteMessage, PeekMessage, ReceiveMessage, WriteMessage, GetQueueProperties SYSTEM" }, File.ReadAllLines(this.QueueFile(this.queueNames[5])));

			string configDirectory = Path.Combine(this.targetDirectory, "Config");
			string logQueue = @".\private$\" + this.queueNames[5];
			foreach (string processor in new[] { "AbortRequestProcessor", "InfoRequestProcessor", "PlanRequestProcessor" })
				Assert.Contains("queuePath=\"" + logQueue + "\"", File.ReadAllText(Path.Combine(configDirectory, processor, "loggingconfiguration.config")));
			string distributor = File.ReadAllText(Path.Combine(configDirectory, "MsmqDistributor", "loggingDistributorConfiguration.config"));
			Assert.Contains("msmqPath=\"" + logQueue + "\"", distributor);
			foreach (string logFile in new[] { "abort.log", "info.log", "request.log" })
				Assert.Contains("fileName=\"" + Path.Combine(this.targetDirectory, @"Repository\Log Files\" + logFile) + "\"", distributor);
			string settings = File.ReadAllText(Path.Combine(configDirectory, "neoprocessorsettings.config"));
			Assert.Contains("<schemaUri>" + Path.Combine(this.targetDirectory, @"Resource\Schema\") + "</schemaUri>", settings);
			Assert.Contains("<logFilePath>" + Path.Combine(this.targetDirectory, @"Repository\Log Files\") + "</logFilePath>", settings);
			Assert.Contains("<xmlDataSourcePath>" + Path.Combine(this.targetDirectory, @"Repository\Input Files\") + "</xmlDataSourcePath>", settings);
			Assert.Contains("<xmlDataDestinationPath>" + Path.Combine(this.targetDirectory, @"Repository\Output Files\") + "</xmlDataDestinationPath>", settings);
			Assert.Contains("tempFilePath=\"" + Path.Combine(this.targetDirectory, @"bin\CPlexTemp") + "\"", settings);
			string[] entryNames = { "RequestQueuePath", "ProcessQueuePath", "ResponseQueuePath", "InfoQueuePath", "AbortQueuePath" };
			// Only the first five queues are listed, paired by index; the log queue is checked
			// through the logging files above.
			for (int i = 0; i < entryNames.Length; i++)
				Assert.Contains("name=\"" + entryNames[i] + "\" path=\"FormatName:DIRECT=OS:.\\Private$\\" + this.queueNames[i] + "\" queueName=\"" + this.queueNames[i] + "\" friendlyPath=\".\\private$\\" + this.queueNames[i] + "\"", settings);

			Assert.True(File.Exists(this.ServicesMarker));
		}

		[Fact]
		public void SecondInstallLeavesExistingQueuesAsTheyAre()
		{
			Assert.Equal(0, this.Install());
			// Matching text after the second run means nothing was appended to queues that already
			// existed.
			string[] firstRights = Array.ConvertAll(this.queueNames, queueName => File.ReadAllText(this.QueueFile(queueName)));

			Assert.Equal(0, this.Install());

			Assert.Equal(firstRights, Array.ConvertAll(this.queueNames, queueName => File.ReadAllText(this.QueueFile(queueName))));
		}

		[Fact]
		public void UninstallDeletesQueuesAndRemovesServices()
		{
			Assert.Equal(0, this.Install());

			// Uninstall gets no parameters and takes the queue paths and target directory from the
			// registry key the install wrote.
			Assert.Equal(0, Setup.Main(new string[] { "/u" }));

			Assert.All(this.queueNames, queueName => Assert.False(File.Exists(this.QueueFile(queueName))));
			Assert.False(File.Exists(this.ServicesMarker));

			// The registry key is gone now: a second uninstall deletes nothing and starts no
			// batch file.
			File.WriteAllText(this.QueueFile(this.queueNames[0]), "");
			File.WriteAllText(this.ServicesMarker, "");
			Assert.Equal(0, Setup.Main(new string[] { "/u" }));
			Assert.True(File.Exists(this.QueueFile(this.queueNames[0])));
			Assert.True(File.Exists(this.ServicesMarker));
		}

		[Fact]
		public void FailedInstallRollsBackTheQueues()
		{
			// Without Config the install throws, so Setup calls Rollback, deletes the key and
			// returns 1.
			Directory.Delete(Path.Combine(this.targetDirectory, "Config"), true);

			Assert.Equal(1, this.Install());

			Assert.All(this.queueNames, queueName => Assert.False(File.Exists(this.QueueFile(queueName))));
		}
	}
}

/*
 * Creates local private message queues, rewrites XML configuration files under the setup
 * directory, and runs a batch file to register or remove services, as the Install, Rollback and
 * Uninstall steps of an installer. Install first reads the target directory and six queue names
 * from the installer context into fields. It then creates each queue with permissions chosen by
 * its type, points the logging, distributor and processor settings files at those queues and at
 * folders under the target directory, and runs the batch file with "/i". Rollback and Uninstall
 * instead read queue names and the target directory from a local-machine registry key, delete each
 * queue that exists and run the same batch file with "/u".
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.IO;
using System.Messaging;
using System.Diagnostics;
using System.Xml;

namespace NeoSpecialSetup
{
	/// <summary>
	/// Custom action for installing message queues, configuration files and services 
	/// required for NEO.Special
	/// </summary>
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		#region Fields

		/// <summary>
		/// Set from the "setupDir" context parameter in Install; it is the root for the Config,
		/// Bin, Repository and Resource paths built later.
		/// </summary>
		private string setupTargetDirectory;  
		/// <summary>
		/// Queue names from context parameters, read later by CreateQueue, UpdateConfigurationFiles
		/// and UpdateMessageQueueNode, so Install must fill them before those calls.
		/// </summary>
		private string mqNameAbort;
		private string mqNameInfo;
		private string mqNameProcess;
		private string mqNameRequest;
		private string mqNameResponse;
		private string mqNameLog;
		private MessageQueueInstaller mqInstallerAbort;  
		private MessageQueueInstaller mqInstallerInfo;
		private MessageQueueInstaller mqInstallerProcess;
		private MessageQueueInstaller mqInstallerRequest;
		private MessageQueueInstaller mqInstallerResponse;
		private MessageQueueInstaller mqInstallerLog;
		private System.ComponentModel.Container components = null;

		#endregion

		public Installer()
		{
			InitializeComponent();	
		}
	
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		#region Custom Action Overrides
		
		/// <summary>
		/// Context.Parameters is a StringDictionary, so a missing key yields null rather than an
		/// exception; the empty string is returned only when the lookup itself throws.
		/// </summary>
		private string GetContextParameter(string key) 
		{
			string sValue = "";
			try
			{
				sValue = Context.Parameters[key];
			} 
			catch 
			{
				sValue = "";
			}
			return sValue;
		}

		#region Component Designer generated code
		
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		#endregion 
		
		/// <summary>
		/// The order matters: the parameters must be loaded before queues are created and files
		/// rewritten, and the services are installed last, once their queues and configuration are
		/// in place.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			base.Install (stateSaver);
			this.setupTargetDirectory = GetContextParameter("setupDir");
			this.mqNameAbort = GetContextParameter("mqNameAbort");
			this.mqNameInfo = GetContextParameter("mqNameInfo");
			this.mqNameProcess = GetContextParameter("mqNameProcess");
			this.mqNameRequest = GetContextParameter("mqNameRequest");
			this.mqNameResponse = GetContextParameter("mqNameResponse");
			this.mqNameLog = GetContextParameter("mqNameLog");

			// create queues
			this.CreateQueue(this.mqNameRequest,  QueueType.Request);
			this.CreateQueue(this.mqNameProcess,  QueueType.Process);
			this.CreateQueue(this.mqNameResponse, QueueType.Response);
			this.CreateQueue(this.mqNameInfo,     QueueType.Info);
			this.CreateQueue(this.mqNameAbort,    QueueType.Abort);
			this.CreateQueue(this.mqNameLog,    QueueType.Log);
			
			// update configuration files
			this.UpdateConfigurationFiles(Path.Combine(this.setupTargetDirectory, @"Config"), @".\private$\" + this.mqNameLog);

			// install services
			string installServicesDirectoryPath = Path.Combine(this.setupTargetDirectory, @"Bin");
			// Quoting keeps a path with spaces as one argument; for example, setupDir "C:\My App"
			// gives /i "C:\My App\Bin".
			string args = "/i \"" + installServicesDirectoryPath + "\"";
			Process proc = Process.Start(Path.Combine(installServicesDirectoryPath, "NeoSetupInstallServices.bat"), args);
			// Blocks until the batch file exits, so Install does not return before the services
			// are registered.
			proc.WaitForExit();
		}

		/// <summary>
		/// Builds the local private path ".\private$\&lt;name&gt;" and does nothing if that queue
		/// already exists, so an existing queue keeps its current permissions. A new queue gives
		/// the current Windows identity full control and then grants SYSTEM a set of rights chosen
		/// by queueType.
		/// </summary>
		private void CreateQueue(string mqName, QueueType queueType)
		{
			string mqFriendlyPath = @".\private$\" + mqName;
			if (!MessageQueue.Exists(mqFriendlyPath))
			{
				MessageQueue mq = null;
				try
				{
					MessageQueue.Create(mqFriendlyPath);
					mq = new MessageQueue(mqFriendlyPath);
					System.Security.Principal.WindowsIdentity WI = System.Security.Principal.WindowsIdentity.GetCurrent();
					mq.SetPermissions(WI.Name, MessageQueueAccessRights.FullControl, AccessControlEntryType.Allow);
					// Rights granted to SYSTEM: Info, Request and Abort get receive only, Response
					// gets write only, Process gets receive, write, delete and journal delete, and
					// Log gets receive, write, delete, peek and property reads.
					if (queueType == QueueType.Info)
						mq.SetPermissions("SYSTEM", MessageQueueAccessRights.ReceiveMessage, AccessControlEntryType.Allow);
					if (queueType == QueueType.Request)
						mq.SetPermissions("SYSTEM", MessageQueueAccessRights.ReceiveMessage, AccessControlEntryType.Allow);
					if (queueType == QueueType.Process)
					{
						mq.SetPermissions("SYSTEM", MessageQueueAccessRights.DeleteMessage|MessageQueueAccessRights.ReceiveMessage|MessageQueueAccessRights.WriteMessage|MessageQueueAccessRights.DeleteJournalMessage, AccessControlEntryType.Allow);
						// Turns on journaling so copies of messages received from the Process
						// queue are kept, which the DeleteJournalMessage right granted above
						// applies to.
						mq.UseJournalQueue = true;
					}
					if (queueType == QueueType.Response)
						mq.SetPermissions("SYSTEM", MessageQueueAccessRights.WriteMessage, AccessControlEntryType.Allow);
					if (queueType == QueueType.Log)
                        mq.SetPermissions("SYSTEM", MessageQueueAccessRights.DeleteMessage|MessageQueueAccessRights.WriteMessage|MessageQueueAccessRights.ReceiveMessage|MessageQueueAccessRights.PeekMessage|MessageQueueAccessRights.GetQueueProperties, AccessControlEntryType.Allow);
					if (queueType == QueueType.Abort)
						mq.SetPermissions("SYSTEM", MessageQueueAccessRights.ReceiveMessage, AccessControlEntryType.Allow);
				}
				catch(InstallException ex)
				{
					// Only InstallException is caught here and printed; any other exception from
					// creation or SetPermissions leaves this method.
					Console.WriteLine("Message Queue creation error: " + ex.ToString());
				}
				finally
				{
					// Releases the queue handle whether or not the permission calls succeeded.
					if (mq != null)
						mq.Close();
					mq = null;
				}
			}
		}

		/// <summary>
		/// One XmlDocument is reused, and each Load replaces its content, so every file is loaded,
		/// edited and saved before the next one is loaded.
		/// </summary>
		private void UpdateConfigurationFiles(string configDirectory, string logQueueFriendlyPath)
		{
			XmlDocument xmlDocConfig = new XmlDocument();
			string configFilePath;
			// Each of these subfolders of the config directory holds a loggingconfiguration.config
			// whose queuePath is set to the log queue's friendly path.
			string[] requestResponseConfigs = { "AbortRequestProcessor", "InfoRequestProcessor", "PlanRequestProcessor" };
			foreach (string requestResponseConfig in requestResponseConfigs)
			{
				// update loggingconfiguration.config files
				configFilePath = Path.Combine(configDirectory, requestResponseConfig + @"\loggingconfiguration.config");
				xmlDocConfig.Load(configFilePath);
				XmlNodeList distributionStrategiesNodeList = xmlDocConfig.GetElementsByTagName("distributionStrategies");
				if (distributionStrategiesNodeList.Count > 0)
				{
					// Only the first child of the first distributionStrategies element is changed;
					// a file without that element is saved unchanged.
					XmlNode xndistributionStrategyNode = distributionStrategiesNodeList[0].FirstChild;
					xndistributionStrategyNode.Attributes["queuePath"].Value = logQueueFriendlyPath;
				}
				xmlDocConfig.Save(configFilePath);
			}

			// update loggingDistributorConfiguration.config file
			configFilePath = Path.Combine(configDirectory, @"MsmqDistributor\loggingDistributorConfiguration.config");
			xmlDocConfig.Load(configFilePath);
			// For each name, the first sink with that name gets its fileName moved under the
			// target directory, keeping only the file name; for example, "logs\abort.log" becomes
			// "<setupDir>\Repository\Log Files\abort.log".
			string[] sinkNames = { "Flat File Sink For AbortProcessor", "Flat File Sink For InfoProcessor", "Flat File Sink For RequestProcessor" };
			XmlNodeList sinkNodes = xmlDocConfig.GetElementsByTagName("sink");
			foreach (string sinkName in sinkNames)
			{
				foreach (XmlNode sinkNode in sinkNodes)
				{
					if (sinkNode.Attributes["name"].Value.Equals(sinkName))
					{
						string logFileFriendlyPath = sinkNode.Attributes["fileName"].Value;
						sinkNode.Attributes["fileName"].Value = Path.Combine(this.setupTargetDirectory, @"Repository\Log Files\" + Path.GetFileName(logFileFriendlyPath));
						break;
					}
				}
			}
			// Only the first distributorService with this serviceName gets its msmqPath pointed at
			// the log queue.
			XmlNodeList distributorServiceNodes = xmlDocConfig.GetElementsByTagName("distributorService");
			foreach (XmlNode distributorServiceNode in distributorServiceNodes)
			{
				if (distributorServiceNode.Attributes["serviceName"].Value.Equals("Enterprise Library Logging Distributor Service"))
				{
					distributorServiceNode.Attributes["msmqPath"].Value = logQueueFriendlyPath;
					break;
				}
			}
			xmlDocConfig.Save(configFilePath);

			// update neoprocessorsettings.config file
			configFilePath = Path.Combine(configDirectory, "neoprocessorsettings.config");
			xmlDocConfig.Load(configFilePath);
			
			// Path.Combine keeps the trailing backslash, so setupDir "C:\App" gives
			// "C:\App\Resource\Schema\"; the other folder paths below are built the same way.
			string schemaUriPath = Path.Combine(setupTargetDirectory, @"Resource\Schema\");
			// Index 0 means only the first element with each tag name is rewritten.
			XmlNode node = xmlDocConfig.GetElementsByTagName("schemaUri")[0];
			node.InnerText = schemaUriPath;

			string logFileDirectoryPath = Path.Combine(setupTargetDirectory, @"Repository\Log Files\");
			node = xmlDocConfig.GetElementsByTagName("logFilePath")[0];
			node.InnerText = logFileDirectoryPath;

			string inputFilesDirectoryPath = Path.Combine(setupTargetDirectory, @"Repository\Input Files\");
			node = xmlDocConfig.GetElementsByTagName("xmlDataSourcePath")[0];
			node.InnerText = inputFilesDirectoryPath;

			string outputFilesDirectoryPath = Path.Combine(setupTargetDirectory, @"Repository\Output Files\");
			node = xmlDocConfig.GetElementsByTagName("xmlDataDestinationPath")[0];
			node.InnerText = outputFilesDirectoryPath;

			// Each messageQueue node is matched by its name attribute to one of five queues; the
			// log queue is not set here, only in the logging files above.
			XmlNodeList mqConnectionNodes = xmlDocConfig.GetElementsByTagName("messageQueue");
			foreach (XmlNode mqConnectionNode in mqConnectionNodes)
			{
				string nodeName = mqConnectionNode.Attributes["name"].Value;
				if (nodeName.Equals("RequestQueuePath"))
					UpdateMessageQueueNode(mqConnectionNode, "RequestQueuePath", this.mqNameRequest);
				else if (nodeName.Equals("ProcessQueuePath"))
					UpdateMessageQueueNode(mqConnectionNode, "ProcessQueuePath", this.mqNameProcess);
				else if (nodeName.Equals("ResponseQueuePath"))
					UpdateMessageQueueNode(mqConnectionNode, "ResponseQueuePath", this.mqNameResponse);
				else if (nodeName.Equals("InfoQueuePath"))
					UpdateMessageQueueNode(mqConnectionNode, "InfoQueuePath", this.mqNameInfo);
				else if (nodeName.Equals("AbortQueuePath"))
					UpdateMessageQueueNode(mqConnectionNode, "AbortQueuePath", this.mqNameAbort);
			}
			// The cplex element's tempFilePath is set to the bin\CPlexTemp folder under the target
			// directory.
			string tempPlanFilesPath = Path.Combine(setupTargetDirectory, @"bin\CPlexTemp");
			XmlNode cplexNode = xmlDocConfig.GetElementsByTagName("cplex")[0];
			cplexNode.Attributes["tempFilePath"].Value = tempPlanFilesPath;

			xmlDocConfig.Save(configFilePath);
		}

		/// <summary>
		/// Writes the queue in three forms; for name "Q1": path
		/// "FormatName:DIRECT=OS:.\Private$\Q1", queueName "Q1" and friendlyPath ".\private$\Q1".
		/// The attributes change only when the node's name attribute equals the name passed in.
		/// </summary>
		private void UpdateMessageQueueNode(XmlNode ndMessageQueue, string name, string newMqName)
		{
			string attributeName = ndMessageQueue.Attributes["name"].Value;
			if (attributeName.Equals(name))
			{
				ndMessageQueue.Attributes["path"].Value = @"FormatName:DIRECT=OS:.\Private$\" + newMqName;
				ndMessageQueue.Attributes["queueName"].Value = newMqName;
				ndMessageQueue.Attributes["friendlyPath"].Value  = @".\private$\" + newMqName;
			}
		}

		/// <summary>
		/// Deletes the NEO Middleware' queue.
		/// </summary>
		/// <param name="mqName">Name of the queue to delete</param>
		private void DeleteQueue(string mqName)
		{
			// The existence check means a queue that is already gone is skipped instead of passed
			// to Delete.
			string mqFriendlyPath = @".\Private$\" + mqName;
			if (MessageQueue.Exists(mqFriendlyPath))
				MessageQueue.Delete(mqFriendlyPath);
		}

		/// <summary>
		/// Queue names come from registry values, not from the context or fields; the value
		/// "PlanRequestQueuePath" is read for the first queue. If the key is absent, no queue is
		/// deleted and the batch file is not run.
		/// </summary>
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);

			// delete queues

			Microsoft.Win32.RegistryKey regKeyPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Midevio\NEO Middleware");
			string targetDirectory = null;
				
			if ( regKeyPath!=null )
			{

				string mqName = (string) regKeyPath.GetValue("PlanRequestQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("ProcessQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("ResponseQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("AbortQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("InfoQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("LogQueuePath");
				this.DeleteQueue(mqName);
				
				// TargetDir is read before the key is closed; its Bin folder supplies both the
				// batch file and its "/u" argument.
				targetDirectory = (string) regKeyPath.GetValue("TargetDir");
				regKeyPath.Close();
							
				// uninstall services
				string installServicesDirectoryPath = Path.Combine(targetDirectory, @"Bin");
				string args = "/u \"" + installServicesDirectoryPath + "\"";
				Process proc = Process.Start(Path.Combine(installServicesDirectoryPath, "NeoSetupInstallServices.bat"), args);
				proc.WaitForExit();
			}
		}

		/// <summary>
		/// Repeats Rollback's steps after base.Uninstall, so a change to one of the two needs the
		/// same change in the other.
		/// </summary>
		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);

			// delete queues
			Microsoft.Win32.RegistryKey regKeyPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Midevio\NEO Middleware");
			string targetDirectory = null;
				
			if ( regKeyPath!=null )
			{

				string mqName = (string) regKeyPath.GetValue("PlanRequestQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("ProcessQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("ResponseQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("AbortQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("InfoQueuePath");
				this.DeleteQueue(mqName);

				mqName = (string) regKeyPath.GetValue("LogQueuePath");
				this.DeleteQueue(mqName);
				
				targetDirectory = (string) regKeyPath.GetValue("TargetDir");
				regKeyPath.Close();
				
				// uninstall services
				string installServicesDirectoryPath = Path.Combine(targetDirectory, @"Bin");
				string args = "/u \"" + installServicesDirectoryPath + "\"";
				Process proc = Process.Start(Path.Combine(installServicesDirectoryPath, "NeoSetupInstallServices.bat"), args);
				proc.WaitForExit();
			}			
		}
		#endregion

		#region Enumerations
		/// <summary>
		/// Selects the permission set in CreateQueue; values start at 1 and are used here only for
		/// equality tests.
		/// </summary>
		private enum QueueType
		{
			Request = 1,
			Process,
			Response,
			Info,
			Abort,
			Log
		}
		#endregion
	}
}

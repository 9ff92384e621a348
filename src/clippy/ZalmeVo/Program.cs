/*
 * Runs a small helper for a packaged Windows app, picking its job from the activation and the
 * command line. A share-target activation copies shared files into a fresh temp folder, lists them
 * in a JSON file under roaming app data and opens the app's protocol URI. The /showNotification
 * switch shows a toast described by a JSON argument. The install and uninstall switches drive
 * PackageManager and block on each deployment operation through WaitForDeploymentOperation. Any
 * exception is appended to a log file before it is rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Console;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Data.Json;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;

namespace ZalmeVo
{
    class Program
    {
        /// <summary>
        /// Win32 call that writes the calling process's package full name; with a zero-length
        /// buffer it reports the needed length through packageFullNameLength.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);


        static void Main(string[] args)
        {
            try
            {

                // The checks below are separate ifs, so a packaged share activation still falls
                // through to the argument checks; since args[0] holds one value, at most one
                // argument branch runs.
                if (IsRunningAsUwp())
                {
                    var activationArgs = AppInstance.GetActivatedEventArgs();
                    if (activationArgs?.Kind == ActivationKind.ShareTarget)
                    {
                        HandleShareAsync(activationArgs as ShareTargetActivatedEventArgs).GetAwaiter().GetResult();
                    }
                }

                if (args.Length >= 2 && args[0] == "/showNotification")
                {
                    ShowNotification(args[1]);
                }

                if (args.Length >= 2 && (args[0] == "/install" || args[0] == "/installAllUsers"))
                {
                    Install(args[1], args[0] == "/installAllUsers");
                }

                if (args.Length >= 1 && (args[0] == "/uninstall" || args[0] == "/uninstallAllUsers"))
                {
                    Uninstall(args[0] == "/uninstallAllUsers");
                }
            }
            catch (Exception ex)
            {
                // The log goes to Front\logs\ZalmeVo.log under roaming app data; the folder is
                // created first so the append cannot fail on a missing directory.
                var filename = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Front", "logs", "ZalmeVo.log");
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                File.AppendAllText(filename, ex.ToString() + Environment.NewLine);

                throw ex;
            }
        }

        /// <summary>
        /// Uses two calls: the first only learns the required length, the second fills a buffer of
        /// that size.
        /// </summary>
        private static bool IsRunningAsUwp()
        {
            int length = 0;
            StringBuilder sb = new StringBuilder(0);
            GetCurrentPackageFullName(ref length, sb);

            sb = new StringBuilder(length);
            int error = GetCurrentPackageFullName(ref length, sb);

            // 15700 is APPMODEL_ERROR_NO_PACKAGE, returned when the process has no package
            // identity; any other result, including other errors, counts as packaged.
            return error != 15700;
        }

        private static async Task HandleShareAsync(ShareTargetActivatedEventArgs args)
        {
            ShareOperation shareOperation = args.ShareOperation;

            try
            {
                // ReportStarted and DismissUI let the share UI close before the copying; the
                // finally block always calls ReportCompleted, even when a copy throws.
                shareOperation.ReportStarted();

                shareOperation.DismissUI();

                // Shares without storage items write nothing and launch nothing; the operation is
                // only reported complete.
                if (shareOperation.Data.Contains(StandardDataFormats.StorageItems))
                {
                    // A random folder name keeps each share's copies apart from earlier ones.
                    var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Directory.CreateDirectory(tempDir);

                    var filePaths = new JsonArray();
                    foreach (var element in await shareOperation.Data.GetStorageItemsAsync())
                    {
                        var filePath = Path.Combine(tempDir, element.Name);
                        // File.Copy does not overwrite, so two shared items with the same Name
                        // make the second copy throw, which ends in Main's catch.
                        File.Copy(element.Path, filePath);
                        filePaths.Add(JsonValue.CreateStringValue(filePath));
                    }

                    // Always writes empty textContents and errors arrays; only filePaths carries
                    // data.
                    var jsonData = new JsonObject
                    {
                        ["textContents"] = new JsonArray(),
                        ["errors"] = new JsonArray(),
                        ["filePaths"] = filePaths
                    };

                    File.WriteAllText(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Front", "sharedContent.json"),
                        jsonData.Stringify());
                    // The JSON file must be written before this protocol launch so the app finds
                    // the shared paths when it opens.
                    Process.Start("lorlazo://share");
                }

            }
            finally
            {
                shareOperation.ReportCompleted();
            }
        }


        private static void ShowNotification(string arg)
        {
            // link and title are required, since GetNamedString without a default throws when the
            // key is missing; body, iconUrl, requireInteraction and type fall back to defaults.
            var jarg = JsonValue.Parse(arg).GetObject();
            var link = jarg.GetNamedString("link");
            var title = jarg.GetNamedString("title");
            var body = jarg.GetNamedString("body", "");
            var iconUrl = jarg.GetNamedString("iconUrl", "");
            var requireInteraction = jarg.GetNamedBoolean("requireInteraction", false);
            var type = jarg.GetNamedString("type", "");

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(@"
                <toast>
                    <visual>
                      <binding template='ToastGeneric'>
                        <image placement='appLogoOverride' />
                        <text />  
                        <text />  
                      </binding>
                    </visual>
                </toast>");
            XmlElement toast = (XmlElement)xmlDoc.GetElementsByTagName("toast")[0];
            toast.SetAttribute("activationType", "protocol");
            toast.SetAttribute("launch", "lorlazo:/" + link);

            // The template has exactly two text elements: the first takes the title, the second
            // the body.
            var textElements = xmlDoc.GetElementsByTagName("text");
            textElements[0].InnerText = title;
            textElements[1].InnerText = body;

            var imageElement = (XmlElement)xmlDoc.GetElementsByTagName("image")[0];
            imageElement.SetAttribute("src", iconUrl);

            // Only the "front_chat" type adds a custom sound, loaded from chat.wav inside the
            // package.
            if (type == "front_chat")
            {
                var soundElement = xmlDoc.CreateElement("audio");
                soundElement.SetAttribute("src", "ms-appx:///chat.wav");
                xmlDoc.FirstChild.AppendChild(soundElement);
            }

            // The reminder scenario keeps the toast on screen until the user acts, and it needs a
            // button, so a system Dismiss action is added.
            if (requireInteraction)
            {
                toast.SetAttribute("scenario", "reminder");

                var actionsElement = xmlDoc.CreateElement("actions");
                toast.AppendChild(actionsElement);

                var actionElement = xmlDoc.CreateElement("action");
                actionsElement.AppendChild(actionElement);
                actionElement.SetAttribute("activationType", "system");
                actionElement.SetAttribute("arguments", "dismiss");
                actionElement.SetAttribute("content", 
                    "Dismiss");
            }

            var notifier = ToastNotificationManager.CreateToastNotifier();
            var notification = new ToastNotification(xmlDoc);

            // Any of the three events releases the wait, so the process can exit once the toast is
            // dismissed, fails or is clicked.
            var completedEvent = new ManualResetEvent(false);
            notification.Dismissed += (ToastNotification n, ToastDismissedEventArgs e) =>
            {
                completedEvent.Set();
            };
            notification.Failed += (ToastNotification n, ToastFailedEventArgs e) =>
            {
                completedEvent.Set();
            };
            notification.Activated += (ToastNotification n, object e) =>
            {
                completedEvent.Set();
            };

            notifier.Show(notification);

            // Waits at most 10000 ms and then returns either way, so a toast still on screen does
            // not keep the process alive.
            completedEvent.WaitOne(10000);
        }

        private static void Install(string path, bool forAllUsers)
        {
            var packageManager = new PackageManager();

            if (forAllUsers)
            {
                // Can only use StagePackageAsync + ProvisionPackageForAllUsersAsync from an elevated instance
                WaitForDeploymentOperation(
                    packageManager.StagePackageAsync(new Uri(path), null)
                    );
                WaitForDeploymentOperation(
                        // Needed for future users, notably after an update
                        packageManager.ProvisionPackageForAllUsersAsync("PelreVio_g5sr7v8atr4ag")
                        );
                return;
            }

            // The per-user path registers the package only for the current user; an invalid path
            // makes the Uri constructor throw.
            WaitForDeploymentOperation(
                packageManager.AddPackageByUriAsync(new Uri(path), new AddPackageOptions() )
            );
        }

        private static void Uninstall(bool forAllUsers)
        {
            var packageManager = new PackageManager();

            var packageName = $"PelreVio_{Assembly.GetEntryAssembly().GetName().Version}_x86__g5sr7v8atr4ag";
            var options = forAllUsers ? RemovalOptions.RemoveForAllUsers : RemovalOptions.None;

            WaitForDeploymentOperation(
                packageManager.RemovePackageAsync(packageName, options)
            );
        }

        /// <summary>
        /// Blocks the calling thread with no timeout until the operation finishes.
        /// </summary>
        private static void WaitForDeploymentOperation(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> deploymentOperation)
        {
            var completedEvent = new ManualResetEvent(false);

            deploymentOperation.Completed = (operation, status) =>
            { 
                completedEvent.Set(); 
            };

            completedEvent.WaitOne();

            // Only the Error status throws; a canceled operation returns quietly. The message
            // combines the operation's HRESULT with the deployment result's ErrorText.
            if (deploymentOperation.Status == AsyncStatus.Error)
            {
                var deploymentResult = deploymentOperation.GetResults();

                throw new Exception(
                    String.Format("Error ({0}): {1}",
                        deploymentOperation.ErrorCode,
                        deploymentResult.ErrorText)
                );
            }
        }

    }
}

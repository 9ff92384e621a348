// Stands in for Windows' package manager: it prints each request on one line. Adding or staging a package file
// that does not exist fails, as on Windows; every other request completes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Completed, Error }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        Action<IAsyncOperationWithProgress<TResult, TProgress>, AsyncStatus> Completed { set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }
}

namespace Windows.Management.Deployment
{
    public enum RemovalOptions { None, RemoveForAllUsers }

    public class AddPackageOptions { }

    public struct DeploymentProgress { }

    public class DeploymentResult
    {
        public string ErrorText { get; internal set; }
    }

    public class PackageManager
    {
        /// <summary>
        /// The options are ignored here; only the one file is checked and printed.
        /// </summary>
        public DeploymentOperation AddPackageByUriAsync(Uri packageUri, AddPackageOptions options) =>
            Deploy("AddPackageByUriAsync", packageUri);

        /// <summary>
        /// The dependency URIs are ignored here, and only the main package file is checked and
        /// printed, whereas Windows also stages the listed dependency packages.
        /// </summary>
        public DeploymentOperation StagePackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris) =>
            Deploy("StagePackageAsync", packageUri);

        public DeploymentOperation ProvisionPackageForAllUsersAsync(string packageFamilyName) =>
            Request("ProvisionPackageForAllUsersAsync " + packageFamilyName);

        public DeploymentOperation RemovePackageAsync(string packageFullName, RemovalOptions removalOptions) =>
            Request($"RemovePackageAsync {packageFullName} {removalOptions}");

        static DeploymentOperation Deploy(string operation, Uri packageUri)
        {
            var deployment = Request(operation + " " + packageUri.LocalPath);
            if (!File.Exists(packageUri.LocalPath))
            {
                deployment.Status = AsyncStatus.Error;
                deployment.ErrorCode = new COMException("The system cannot find the file specified.", unchecked((int)0x80070002));
                deployment.Result.ErrorText = $"Package file {packageUri.LocalPath} could not be opened.";
            }
            return deployment;
        }

        static DeploymentOperation Request(string request)
        {
            Console.WriteLine(request);
            return new DeploymentOperation();
        }
    }

    public class DeploymentOperation : IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>
    {
        public AsyncStatus Status { get; internal set; } = AsyncStatus.Completed;
        public Exception ErrorCode { get; internal set; }
        internal readonly DeploymentResult Result = new DeploymentResult();

        // Every request has ended when it is made, so the handler is called as soon as it is set.
        public Action<IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>, AsyncStatus> Completed
        {
            set => value(this, Status);
        }

        public DeploymentResult GetResults() => Result;
    }
}

// Stand-in for System.Deployment (ClickOnce), which Mono lacks, built beside the tests only so that the
// support tool's Logger runs there: a program started from the test folder is not network-deployed.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]
namespace System.Deployment.Application
{
	public sealed class ApplicationDeployment
	{
		public static bool IsNetworkDeployed { get { return false; } }
		public static ApplicationDeployment CurrentDeployment { get { throw new InvalidOperationException("Приложение не развернуто по сети"); } }
		public Version CurrentVersion { get; private set; }
	}
}

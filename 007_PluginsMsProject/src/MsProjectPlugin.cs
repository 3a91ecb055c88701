using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.MsProject
{
	public class MsProjectPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
		}
	}

	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerProcess)]
	public class MsProjectRetriever : DocumentRetreiverBase
	{
		private readonly Dictionary<string, DocumentInfo> _documentCache = new Dictionary<string, DocumentInfo>();
		private const uint RpcCantTransmitCall = 2147549450u;

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return string.Equals(application.ProcessName, "WinProj", System.StringComparison.CurrentCultureIgnoreCase);
		}

		DocumentInfo GetProjectApplication()
		{
			dynamic applicationRef = null;
			try
			{
				applicationRef = MarshalEx.GetActiveObject("Project.Application");
				dynamic activeProject = ReflectionDynamicWrapperExtension.Wrap(applicationRef).ActiveProject;
				dynamic fullName = ReflectionDynamicWrapperExtension.Wrap(activeProject).FullName;
				if (string.IsNullOrEmpty(fullName))
				{
					return null;
				}
				DocumentInfo application = new DocumentInfo();
				application.DocumentGroupName = Path.GetDirectoryName(fullName);
				application.DocumentName = fullName;
				application.DocumentType = "mpp";

				return application;
			}
			finally
			{
				if (applicationRef != null)
				{
					Marshal.ReleaseComObject(applicationRef);
				}
			}
		}
	}
}

/*
 * Reports which Microsoft Project file is open in WinProj processes, through a retriever
 * registered as a singleton. Each query attaches to the running Project instance over COM, reads
 * the active project's full path and returns it as an mpp document grouped by folder. The last
 * result per process name is cached so that a busy-server COM error can still be answered.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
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
		private const uint RpcServerCallRetryLater = 2147549450u;

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return string.Equals(application.ProcessName, "WinProj", System.StringComparison.CurrentCultureIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			try
			{
				DocumentInfo document = GetProjectDocument();
				// Stored even when null, so a later busy reply repeats exactly the last answer.
				_documentCache[application.ProcessName] = document;
				return document;
			}
			catch (System.Exception ex) when (GetComErrorCode(ex) == RpcServerCallRetryLater)
			{
				// Project is busy: answer the last known document
				return _documentCache.GetValueOrDefault(application.ProcessName);
			}
			catch (System.Exception ex)
			{
				ApplicationLog.WriteInfo($"Project document not available: {ex.Message}");
				// Dropping the entry keeps a later busy reply from reporting a document whose
				// lookup has failed.
				_documentCache.Remove(application.ProcessName);
				return null;
			}
		}

		private static uint? GetComErrorCode(System.Exception ex)
		{
			// Accepts a COMException thrown directly or carried inside a
			// TargetInvocationException; anything else yields null, so the busy filter does not
			// match.
			var comException = ex as COMException ?? (ex as TargetInvocationException)?.InnerException as COMException;
			// ErrorCode is a signed HRESULT; the unchecked cast keeps its bits so it can equal the
			// unsigned constant.
			return comException == null ? null : unchecked((uint)comException.ErrorCode);
		}

		DocumentInfo GetProjectDocument()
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
				DocumentInfo document = new DocumentInfo();
				// For C:\Plans\a.mpp the group is C:\Plans, while the name keeps the full path.
				document.DocumentGroupName = Path.GetDirectoryName(fullName);
				document.DocumentName = fullName;
				document.DocumentType = "mpp";

				return document;
			}
			finally
			{
				// Runs in finally so the COM reference is released on early return and on
				// exceptions alike.
				if (applicationRef != null)
				{
					Marshal.ReleaseComObject(applicationRef);
				}
			}
		}
	}
}

/*
 * Answers the document open in Illustrator and keeps the last answer under a key built from the
 * application's product major part, so that a busy application can still be answered. A busy COM
 * error falls back to the kept answer, and any other failure drops it and answers null.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.Illustrator
{
	public partial class IllustratorRetriever
	{
		protected override DocumentInfo GetDocumentInfo( ApplicationInfo application )
		{
			string key = RetreiveProductMajorPartString( application );
			try
			{
				DocumentInfo document = RetrieveDocument( application );
				// Each successful retrieval replaces the kept answer for the key, even when the
				// retrieved document is null.
				_documents[key] = document;
				return document;
			}
			catch ( Exception ex ) when ( IsServerCallRetryLater( ex ) )
			{
				// Illustrator is busy: answer the document it showed last
				return _documents.GetValueOrDefault( key );
			}
			catch ( Exception ex )
			{
				if ( !IsNotAboCoException( ex ) )
				{
					ApplicationLog.WriteInfo( $"Illustrator document not available: {ex.Message}" );
				}
				_documents.Remove( key );
				return null;
			}
		}

		private static dynamic GetDocumentName( dynamic document )
		{
			return document == null ? null : ReflectionDynamicWrapperExtension.AsDynamic( document ).Name;
		}

		private static bool IsServerCallRetryLater( Exception ex )
		{
			// A COM error can arrive wrapped in a TargetInvocationException, as a reflection call
			// throws it. The error code is compared unsigned so that it matches the constant.
			var comException = ex is COMException e ? e : (ex as TargetInvocationException)?.InnerException as COMException;
			return comException != null && unchecked( (uint)comException.ErrorCode ) == ServerCallRetryLater;
		}
	}
}

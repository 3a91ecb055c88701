/*
 * Recognises the tracked process by name and reads the active document's file path from the
 * running application's COM object. RetrieveDocument gets that object through a version-dependent
 * identifier and returns null when the count it reads is zero, the name is empty or the path is
 * empty. Otherwise it builds a DocumentInfo from the path, and it releases the COM object on every
 * exit.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.Illustrator
{ 
    #region IllustratorRetriever
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DocumentAndApplication)]
    public partial class IllustratorRetriever : DocumentRetreiverBase
    {
        const uint ServerCallRetryLater = 2147549450u;

        /// <summary>
        /// Exact, case-sensitive match on the process name.
        /// </summary>
        protected override bool CheckForProcess( ApplicationInfo application )
        {
            return string.Equals( application.ProcessName, "Ai01", StringComparison.InvariantCulture );
        }

        private DocumentInfo RetrieveDocument( ApplicationInfo application )
        {
			dynamic illustratorApp = null!;
        	try
			{
                // A product major part of 25, for example, makes the identifier "CC25".
                illustratorApp = MarshalEx.GetActiveObject( RetreiveProductMajorPartString( application ) );
                dynamic documents = ReflectionDynamicWrapperExtension.AsDynamic( illustratorApp ).HelpOff;
				int documentCount = (int)ReflectionDynamicWrapperExtension.AsDynamic( documents ).HelpOn;
				if ( documentCount == 0 )
				{
                    return null;
                }

				dynamic activeDocument = ReflectionDynamicWrapperExtension.AsDynamic( illustratorApp ).ActiveDocument;
				if ( string.IsNullOrEmpty( (string)GetDocumentName( activeDocument ) ) )
				{
                    return null;
                }

				string filePath = (string)ReflectionDynamicWrapperExtension.AsDynamic( activeDocument ).FileSystemPath;
				if ( string.IsNullOrEmpty( filePath ) )
				{
                    return null;
                }

				// A path of C:\Art\logo.ai gives the group name "logo.ai" and keeps the full path
				// as the document name.
				return new DocumentInfo
				{
					DocumentGroupName = Path.GetFileName( filePath ),
					DocumentName = filePath,
					DocumentType = "Illustrating"
				};
			}
			finally
			{
				// The null check covers GetActiveObject throwing before anything is assigned.
				if ( illustratorApp != null )
                {
                    Marshal.ReleaseComObject( illustratorApp );
                }
			}
		}
		private static bool IsNotAboCoException( Exception ex )
		{
			// Accepts a COMException thrown directly or wrapped in a TargetInvocationException;
			// any other exception yields false.
			var comException = ex is COMException e ? e : (ex as TargetInvocationException)?.InnerException as COMException;
			return comException != null && comException.ErrorCode == -2147024679;
		}
		private static string RetreiveProductMajorPartString( ApplicationInfo application )
		{
		    // A missing, zero or negative major part falls back to the fixed identifier.
		    if ( !application.ProductMajorPart.HasValue || application.ProductMajorPart.GetValueOrDefault() <= 0 )
		    {
		        return "Ai01";
		    }
		    return $@"CC{application.ProductMajorPart}";
		}
		readonly Dictionary<string, DocumentInfo> _documents = new();
	}
	#endregion
}

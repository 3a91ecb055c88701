/*
 * Reports the document open in a running Visio process. It matches the process by name, then reads
 * the active document's full path through COM late binding. A per-process cache lets a busy Visio
 * answer with the last known document, while other failures clear the cache entry and yield null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.SQLite)]
public class VisioRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Compared with the unsigned code from GetComErrorCode, because COMException.ErrorCode is a
    /// signed int.
    /// </summary>
    private const uint RpcServerCallRetryLater = 2147549450u;

    /// <summary>
    /// Keyed by process name: each lookup stores its result, and a busy reply reads it back.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> cache = new();

    protected override bool CheckForProcess(ApplicationInfo application)
        => string.Equals(application.ProcessName, "visio", StringComparison.OrdinalIgnoreCase);

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            var document = RetrieveDocument();
            cache[application.ProcessName] = document;
            return document;
        }
        catch (Exception ex) when (GetComErrorCode(ex) == RpcServerCallRetryLater)
        {
            // Visio is busy: answer the last known document.
            return cache.GetValueOrDefault(application.ProcessName);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteInfo($"Visio document not available: {ex.Message}");
            // Dropping the entry stops a later busy reply from returning a document that may no
            // longer be open.
            cache.Remove(application.ProcessName);
            return null;
        }
    }

    private static DocumentInfo RetrieveDocument()
    {
        // Declared outside the try so the finally block can release the COM reference even when a
        // property read throws.
        object visioApplication = null;
        try
        {
            visioApplication = MarshalEx.GetActiveObject("Visio.Application");
            // Property reads go through the dynamic wrapper, so COM failures may arrive wrapped in
            // TargetInvocationException.
            var activeDocument = ReflectionDynamicWrapperExtension.AsDynamic(visioApplication).ActiveDocument;
            if (activeDocument == null)
            {
                return null;
            }

            string fullName = (string)ReflectionDynamicWrapperExtension.AsDynamic(activeDocument).FullName;
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            // For C:\Plans\floor.vsdx, the group name is floor.vsdx and the document name is the
            // full path.
            return new DocumentInfo
            {
                DocumentGroupName = Path.GetFileName(fullName),
                DocumentName = fullName,
                DocumentType = "Application document"
            };
        }
        finally
        {
            if (visioApplication != null)
            {
                Marshal.ReleaseComObject(visioApplication);
            }
        }
    }

    private static uint? GetComErrorCode(Exception ex)
    {
        // A result that is not a COMException, directly or as the inner exception, gives null,
        // which never matches the retry constant.
        var comException = ex as COMException ?? (ex as TargetInvocationException)?.InnerException as COMException;
        return comException == null ? null : unchecked((uint)comException.ErrorCode);
    }
}

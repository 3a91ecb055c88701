using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Visio;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.SQLite)]
public class VisioRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 2147549450u;

    private readonly Dictionary<string, DocumentInfo> cache = new();

    protected override bool CheckForProcess(ApplicationInfo application)
        => string.Equals(application.ProcessName, "visio", StringComparison.OrdinalIgnoreCase);
}

namespace Plugins.AutoDeskInventor
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.InteropServices;

  using Finkit.ManicTime.Common.Win32.COM;

  using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
  using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

  [DocumentRetreiver(
    DocumentCacheOption = DocumentCacheOption.NonCacheable)]
  public class InventorRetriever : DocumentRetreiverBase
  {
    private const uint RpcServerCallRetryLater = 0x8001010A;

    #region Methods

    protected override bool CheckForProcess(ApplicationInfo application)
    {
      // Matches the process name without regard to case, so "inventor" and "INVENTOR" both
      // qualify.
      return string.Equals(application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
      try
      {
        DocumentInfo documentInfo = RetrieveDocument();
        lock (documentInfoLookup)
        {
          documentInfoLookup[application.WindowTitle ?? string.Empty] = documentInfo;
        }
        return documentInfo;
      }
      catch (COMException ex) when ((uint)ex.ErrorCode == RpcServerCallRetryLater)
      {
        // The program is busy: the document last read for this window still stands.
        lock (documentInfoLookup)
        {
          return documentInfoLookup.GetValueOrDefault(application.WindowTitle ?? string.Empty);
        }
      }
    }

    private DocumentInfo RetrieveDocument()
    {
      dynamic oInventorApplication = null;
      try
      {
        // Attaches to the running instance registered under this ProgID rather than starting a new
        // one.
        oInventorApplication = MarshalEx.GetActiveObject("Inventor.Application");

        dynamic oActiveDocument = ReflectionDynamicWrapperExtension.AsDynamic(oInventorApplication).ActiveDocument;

        dynamic fileName = ReflectionDynamicWrapperExtension.AsDynamic(oActiveDocument).FullDocumentName;

        // Covers an active document with no saved path; no document is reported then.
        if (string.IsNullOrEmpty(fileName))
        {
          return null;
        }

        DocumentInfo documentInfo = new()
        {
          DocumentGroupName = Path.GetFileName(fileName),
          DocumentName = fileName,
          DocumentType = "DOCUMENT_TYPE"
        };

        return documentInfo;
      }
      finally
      {
        // Runs on both return paths and on exceptions, so the application reference is released
        // whenever it was obtained.
        if (oInventorApplication != null)
        {
          Marshal.ReleaseComObject(oInventorApplication);
        }
      }
    }

    #endregion

    private readonly Dictionary<string, DocumentInfo> documentInfoLookup = new Dictionary<string, DocumentInfo>();
  }
}

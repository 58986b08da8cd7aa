/*
 * Defines the WCF duplex contract between the service and its GUI. IAvServiceEng lists the
 * requests the GUI sends, and IServiceCallback lists the notifications the service pushes back on
 * the client's channel. The results of long work, such as scans, cleaning, quarantine restores and
 * updates, arrive through the callbacks rather than as return values.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using AvUpdate;

namespace AvSrvEngine
{
    /// <summary>The operations a GUI calls on the service.</summary>
    [ServiceContract(CallbackContract = typeof(IServiceCallback))]
    public interface IAvServiceEng
    {
        [OperationContract] void InitializeEngine(bool skipCheckForUpdates, bool skipDbLoad);
        [OperationContract] void NewAvOptions();
        [OperationContract] bool Subscribe(Guid guid);
        [OperationContract] void UnSubscribe();
        [OperationContract] void SetDownloadFolderPath(List<string> downloadsFolders);
        /// <summary>
        /// The FileStatusData that is returned, and every type it holds, must be serializable for
        /// WCF to carry it. The [Serializable] records with public fields meet that rule.
        /// </summary>
        [OperationContract] FileStatusData ScanFile(string filePath, RunTypes runType, CleanAction action);
        [OperationContract] bool QuarantineFile(FileStatusData data);
        [OperationContract] bool DeleteFile(FileStatusData data);
        [OperationContract] void Clean(string path);
        [OperationContract] void CleanFile(FileStatusData data);
        [OperationContract] void ScanFolder(List<string> folders, ScanTypes typeOfScan, RunTypes runType);
        [OperationContract] void AbortScan();
        [OperationContract] void SetApEnabled(bool enable);
        [OperationContract] void NotifyExpired();
        [OperationContract] void SetOptions(string path);
        [OperationContract] void GetOptions();
        [OperationContract] void RestoreFromQuarantine(string path);
        [OperationContract] void ShutDown();
        [OperationContract] void ResetEngineCache();
        [OperationContract] void CancelUpdate();
        [OperationContract] bool IsUpdateProgressActive();
        [OperationContract] void SetStateToService(AvState state);
        [OperationContract] void DeleteFromQuarantine(string path);
        [OperationContract] void DeleteFromHistory(string path);
        [OperationContract] void UpdateAlwaysAllowed(string path);
    }

    /// <summary>Called on the subscribed GUI.</summary>
    public interface IServiceCallback
    {
        /// <summary>
        /// One-way operations must return void, and the service neither waits for the GUI to handle
        /// them nor gets a fault back when the GUI fails.
        /// </summary>
        [OperationContract(IsOneWay = true)] void OnAvStateChanged(AvState state);
        [OperationContract(IsOneWay = true)] void OnAvReportFileStatusData(FileStatusData data);
        [OperationContract(IsOneWay = true)] void OnAvApReportFileStatusData(FileStatusData data);
        [OperationContract(IsOneWay = true)] void OnAvCleanFileCompleted(FileStatusData data);
        [OperationContract(IsOneWay = true)] void OnAvPreScan(PreScanFileData data);
        [OperationContract(IsOneWay = true)] void OnAvReportProgress(string file, int percentCompleted);
        [OperationContract(IsOneWay = true)] void OnQuarantineRestoreProgress(string file, int percentCompleted);
        [OperationContract(IsOneWay = true)] void OnAvCleanCompleted(string path);
        [OperationContract(IsOneWay = true)] void OnQuarantineUpdated(bool result);
        [OperationContract(IsOneWay = true)] void OnHistoryCompleted();
        [OperationContract(IsOneWay = true)] void OnEngineReloaded();
        /// <summary>
        /// Both event-args types are marked [Serializable] so they can cross the channel, and the
        /// finished args carry the per-file Result dictionary.
        /// </summary>
        [OperationContract(IsOneWay = true)] void OnUpdateDatabaseProgress(UpdateProgressEventArgs e);
        [OperationContract(IsOneWay = true)] void OnUpdateDatabaseCompleted(UpdateFinishedEventArgs e);
    }
}

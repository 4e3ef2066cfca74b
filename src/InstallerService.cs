/*
 * Runs one install session against a head unit through an AdbTransport. Install checks identity
 * and root, stages the selected payloads, and makes a remote backup that it pulls to the Mac with
 * hash checks. It then applies each component with its verify step and rolls a failed component
 * back where it can. Progress is one shared counter: Install fixes total up front, and each Next
 * call advances index, which Transport.Activity also reports. RunStep turns marker strings in step
 * output into reboots and flags, and the finally block releases unit-side staging only when the
 * state is not judged unsafe.
 */
namespace WeltInstaller;

public sealed class InstallerService : IDisposable
{
    readonly Bundle bundle; readonly Action<string>? observer; readonly Action<int,int,string>? progress;
    /// <summary>
    /// operation keeps the last step name for telemetry; actionRequired and manualBoot are raised
    /// by RunStep and reset at the start of each Install.
    /// </summary>
    int index, total; string? operation; bool actionRequired, manualBoot; BackupStatus backupStatus = new("на Mac");
    public AdbTransport Transport { get; }
    public string? LastBackupDirectory { get; private set; }
    public bool LastBackupVerified => backupStatus.LocalVerified;
    public string BackupDescription => backupStatus.Describe();
    /// <summary>
    /// Activity reports transport messages under the current step; Math.Max keeps the total at 1 or
    /// more before Install has computed it.
    /// </summary>
    public InstallerService(Bundle resources, Action<string>? log, Action<int,int,string>? update)
    { bundle = resources; observer = log; progress = update; SessionLog.Initialize(null); Transport=new(bundle,Log,SessionLog.WriteDiagnostic); Transport.Activity=message=>progress?.Invoke(index,Math.Max(1,total),message); }
    void Log(string value) { SessionLog.WriteDiagnostic(value); observer?.Invoke(value); }
    /// <summary>
    /// The diagnostic log gets the whole exception, while the observer gets only its summary.
    /// </summary>
    void LogFailure(string description, Exception? error) { SessionLog.WriteDiagnostic(description + error); observer?.Invoke(description + ProcessFailure.Summary(error)); }
    void Next(string value){ operation=value;index++;Log($"Шаг {index} / {total}: {value}");progress?.Invoke(index,total,value); }
    public string Connect(string ip)
    {
        string identity = Transport.Connect(ip);
        Log(identity);
        return identity;
    }

    public ComponentAuditSnapshot Audit()
        => ComponentAudit.Check(Transport, bundle, Log, progress, SessionLog.WriteDiagnostic);

    public InstallResult Install(string[] selected, bool sendTelemetry, string? timeZone=null)
    {
        InstallationOptions options = new(selected);
        selected = options.Components;
        // An empty selection after normalisation means an audit-only run.
        bool auditOnly = selected.Length==0;
        if (selected.Contains("timezone")) RegionalSettings.InstallationValue("timezone", timeZone);
        foreach (string id in selected)
        {
            Payload? file=bundle.Manifest.files.Find(payload=>payload.id==id);
            // A blocked payload aborts before any step is counted or the unit is touched.
            if (!string.IsNullOrWhiteSpace(file?.blockedReason)) throw new IOException(file.blockedReason);
        }
        bool whitelistRequested=selected.Contains("whitelist") || selected.Any(ComponentNames.IsApplication);
        // Base steps are verify, stage, preflight, backup and local copy (5); a whitelist request
        // adds its check and the final check (7). Example: two non-whitelist components with
        // backup and no cleanup give 5+2=7; skipping the backup merges two steps into one, so it
        // is 6.
        index=0; total=auditOnly?2:(whitelistRequested?7:5)+selected.Count(id=>id!="whitelist")+(options.CleanDataLocalTmp?1:0)-(options.SkipBackup?1:0); actionRequired=false; manualBoot=false; operation=null;
        LastBackupDirectory=null;
        backupStatus=new("на Mac",options.SkipBackup,auditOnly);
        // These flags are read in finally to choose which cleanup is allowed.
        bool backupStored=false,uploaded=false,unsafeState=false,noBackupPrepared=false;
        string outcome="failed"; string? caught=null;string step="Подготовка";
        TelemetryReport? report = sendTelemetry ? new TelemetryReport(options.ReportSteps(), Log, timeZone, options.CleanDataLocalTmp, options.SkipBackup) : null;
        try
        {
            Log("INSTALL BEGIN v" + BuildInfo.Version + " platform=macos selected=" + string.Join(",", options.ReportSteps()) + " skipBackup=" + options.SkipBackup);
            Next("Проверка выбранной ГУ и системных прав"); Transport.VerifyIdentity();Transport.EnsureRoot();
            if (options.CleanDataLocalTmp)
            {
                Next(ComponentNames.Get("clean-tmp"));
                Transport.CleanDataLocalTmp(bundle);
                if (auditOnly) { outcome="success"; return new InstallResult(); }
            }
            // uploaded is set before staging, so a failure during the upload still reaches cleanup
            // in finally; with telemetry on, the callback captures report data during staging.
            Next("Проверка места и передача выбранных компонентов"); uploaded=true; Transport.StageBundle(bundle,selected, report == null ? null : () => { progress?.Invoke(index,total,"Сбор согласованного снимка данных"); report.Capture(Transport,bundle); report.CaptureCarServiceDiagnostic(Transport,bundle); }, options.SkipBackup);
            Next("Проверка совместимости и состояния разделов");Transport.Step("preflight");
            // The no-backup preparation must return its step marker, and noBackupPrepared makes
            // finally run release-no-backup.
            if(options.SkipBackup){Next(ComponentNames.Get("prepare-no-backup"));AdbTransport.RequireStepMarker(Transport.Step("prepare-no-backup",AdbTransport.SelectionCsv(selected)),"prepare-no-backup");noBackupPrepared=true;}else{
            // The remote backup is confirmed only after the backup step returns without throwing.
            Next("Создание резервной копии выбранных компонентов");backupStatus.BeginRemote(Transport.Stage+"/backups");Transport.Step("backup",AdbTransport.SelectionCsv(selected));backupStatus.ConfirmRemote();
            Next("Сохранение локальной копии и сценария восстановления");
            // The colon in the serial is replaced and a timestamp plus six GUID hex digits are
            // appended, so each run gets its own folder.
            LastBackupDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"WeltInstallerBackups",Transport.Serial.Replace(':','_'),DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..6]);
            Bundle.SafeDirectory(LastBackupDirectory);
            backupStatus.BeginLocal(LastBackupDirectory);SessionLog.AttachBackup(LastBackupDirectory);string remote=Transport.Stage+"/backups/backup.tar";string localTar=Path.Combine(LastBackupDirectory,"backup.tar");string expectedHash=Transport.RemoteHash(remote);long expectedSize=Transport.RemoteSize(remote);
            // checked makes an overflowing sum throw instead of wrapping; the space covers the
            // tar, the recovery tools and a 16 MiB reserve.
            LocalStorage.RequireSpace(LastBackupDirectory, checked(expectedSize + RecoveryWriter.RequiredToolBytes(bundle) + LocalStorage.ReserveBytes), "сохранение копии и автономного возврата", Log);
            // The tar is hashed again once it is on disk; a mismatch throws before any component
            // is changed.
            Transport.Pull(remote,localTar,expectedHash);Bundle.PrivateMode(localTar,false);if(Bundle.HashFile(localTar)!=expectedHash)throw new IOException("SHA-256 резервной копии не совпал. Изменения запрещены.");
            string localRestore=Path.Combine(LastBackupDirectory,"restore.sh");Transport.Pull(Transport.Stage+"/backups/restore.sh",localRestore);if(Bundle.HashFile(localRestore)!=Transport.RemoteHash(Transport.Stage+"/backups/restore.sh"))throw new IOException("Сценарий возврата повреждён. Изменения запрещены.");Bundle.PrivateMode(localRestore,false);RecoveryWriter.Write(LastBackupDirectory,bundle,Transport.Identity,Transport.Serial,selected,expectedHash,Transport.Stage);
            // backupStored makes finally release staging instead of the failed uploads.
            backupStored=true;backupStatus.ConfirmLocal();Log("Резервная копия и Restore.command сохранены: "+LastBackupDirectory);
            }

            if (whitelistRequested)
            {
                Next("Проверка разрешения установки приложений");
                if(selected.Contains("whitelist")) RunStep("whitelist",true);
                Transport.Step("whitelist-check");
            }
            foreach (string id in ComponentNames.OptionalIds.Where(id=>id!="whitelist"&&selected.Contains(id)))
            {
                Next(ComponentNames.Get(id)+(id=="timezone"?" · "+timeZone:""));
                // Application components recheck the install permission before each step.
                if(ComponentNames.IsApplication(id)) Transport.Step("whitelist-check");
                // A component that fails is rolled back only when a backup exists and the state is
                // not preserved, interrupted or blocked for reboot; those cases rethrow or wrap
                // with the backup path. Otherwise the failure is logged, recovery is prepared and
                // rollback-id runs. A failed rollback throws with both messages, and a successful
                // one still throws to stop the install.
                if(ComponentNames.IsFileComponent(id)||ComponentNames.IsVisibilityChange(id)||id=="adb-autostart"){try{RunStep(id,whitelistRequested);RunStep(id + "-verify",whitelistRequested);if(id=="launcher")RunStep("home",whitelistRequested);}catch(Exception error){if(report!=null&&id=="carservice"&&!ProcessFailure.MustPreserve(error)&&!RebootSafety.IsBlockedFailure(error))report.CaptureCarServiceDiagnostic(Transport,bundle);if(options.SkipBackup)throw;if(ProcessFailure.MustPreserve(error)||Transport.InterruptedContext)throw;if(RebootSafety.IsBlockedFailure(error))throw new IOException("Безопасное состояние разделов не подтверждено. Перезагрузка заблокирована. Копия: "+LastBackupDirectory+". "+error.Message,error);if(id=="adb-autostart"&&RebootSafety.RootfsAbortedBeforeWrite(error.Message))throw new IOException("Запись загрузочных файлов не начиналась. Исходные файлы и режим чтения rootfs подтверждены. "+error.Message,error);LogFailure("Проверка «"+ComponentNames.Get(id)+"» не прошла: ",error);Log("Возвращаем фактический оригинал…");try{Transport.PrepareRecovery();RunStep("rollback-"+id,whitelistRequested);}catch(Exception rollback){throw new IOException("Установка и автоматический возврат не подтверждены. Сохраните копию "+LastBackupDirectory+". Причина: "+error.Message+". Возврат: "+rollback.Message,rollback);}throw new IOException("Установка остановлена. Сохранённое состояние возвращено на диск. "+(manualBoot?"Перезагрузите ГУ вручную. ":"Проверьте работу ГУ. ")+error.Message,error);}}
                else { try { RunStep(id, whitelistRequested, id == "timezone" ? timeZone : null); } catch (Exception error) { if (report != null && id == "time" && !ProcessFailure.MustPreserve(error) && !RebootSafety.IsBlockedFailure(error)) report.CaptureCarServiceDiagnostic(Transport, bundle); throw; } }
            }
            if (whitelistRequested) { Next("Итоговая проверка разрешения установки"); Transport.Step("whitelist-check"); }
            // actionRequired, set by any RunStep, turns success into action-required.
            outcome= actionRequired ? "action-required" : "success";Log("INSTALL END: "+outcome);return new InstallResult{BackupDirectory=LastBackupDirectory,ActionRequired=actionRequired,ManualRebootRequired=manualBoot};
        }
        catch(Exception error)
        {
            // An unsafe state blocks every unit-side cleanup in finally, leaving the staging
            // directory in place.
            unsafeState=RebootSafety.IsBlockedFailure(error)||Transport.BackupJobActive||ProcessFailure.MustPreserve(error)||Transport.InterruptedContext;
            if(report!=null)Transport.CaptureCrashLog(error);
            // Inspection is skipped while a backup job is still running on the unit.
            if(uploaded && (ProcessFailure.MustPreserve(error)||Transport.InterruptedContext))
                if(!Transport.BackupJobActive) Transport.InspectInterruptedContext();
            caught=error.ToString();SessionLog.WriteDiagnostic("INSTALL FAILED: "+error);
            string? spaceFailure=InstallSpaceFailure.Description(error);
            // A space failure anywhere in the chain is rethrown with a readable message, keeping
            // the original as inner exception.
            if(spaceFailure!=null)throw new IOException(spaceFailure,error);
            throw;
        }
        finally
        {
            // The last step started is what telemetry reports as the failed or final step.
            step=operation??step;
            if(uploaded&&Transport.BackupJobActive)Log("WELT_BACKUP_UNCERTAIN: результат бэкапа не подтверждён. Рабочий каталог сохранён: "+Transport.Stage);
            // Cleanup errors are logged, not thrown, so they never replace the exception in
            // flight.
            if(noBackupPrepared&&!unsafeState){try{AdbTransport.RequireStepMarker(Transport.Step("release-no-backup"),"release-no-backup");}catch(Exception error){LogFailure("Не удалось подтвердить очистку временных файлов установки без копии: ",error);}}
            else if(uploaded&&!unsafeState&&!Transport.BackupStarted) Transport.CleanupBeforeBackup();
            else if(uploaded&&Transport.BootstrapReady&&!unsafeState&&!Transport.BackupJobActive){try{Transport.Step(backupStored?"release-staging":"release-failed-uploads");}catch(Exception error){LogFailure("Не удалось освободить временные файлы ГУ: ",error);}}
            // The session log is copied beside the backup once a backup directory was chosen.
            if(LastBackupDirectory!=null)try{SessionLog.CopyTo(LastBackupDirectory);}catch(Exception error){LogFailure("Не удалось продублировать журнал: ",error);}
            Log(backupStatus.Describe());
            report?.Finish(outcome,caught,step);
        }
    }
    string? RunStep(string id,bool checkApplications,string? value=null)
    {
        string output=Transport.Step(id,value);
        // my-apps output is only scanned for attention and skips all reboot handling.
        if(id=="my-apps"){actionRequired|=UsbInstallFiles.MyAppsNeedsAttention(output);return output;}
        if(RebootSafety.IsBlocked(output))RebootSafety.RequireSafe(output);
        // A bootstrap-restore marker runs the reboot-safety command with a 30-second limit and
        // asks for a manual reboot instead of RebootAndWait.
        if(output.Contains("WELT_ADB_RESTORE_BOOTSTRAP_REQUIRED"))
        {
            RebootSafety.RequireSafe(Transport.Shell(RebootSafety.Command(Transport.Stage),30_000));
            manualBoot=true;actionRequired=true;Log("Файлы автозапуска ADB возвращены. Перезагрузите ГУ вручную; для дальнейшего подключения может понадобиться флешка.");
        }
        else if(output.Contains("WELT_REBOOT_REQUIRED")) Transport.RebootAndWait(checkApplications);
        // The action-required marker is checked independently of the reboot branches.
        if(output.Contains("WELT_ACTION_REQUIRED"))actionRequired=true;
        Log("Шаг завершён: "+ComponentNames.Get(id)); return output;
    }
    public InstallResult Restore(string directory,string ip)=>RecoveryService.Restore(directory,ip,Log,progress);
    public void Dispose()=>Transport.Dispose();
}

/// <summary>
/// Finds a space failure anywhere in the exception chain: the computer's (LocalStorage) or the unit's, which the
/// payload's plan step reports as "WELT_NO_SPACE path=… required=… available=…".
/// </summary>
static class InstallSpaceFailure
{
    public static string? Description(Exception? error)
    {
        // The walk stops after 32 levels, so an overlong inner-exception chain is never followed
        // to its end.
        for (int depth = 0; error != null && depth < 32; depth++, error = error.InnerException)
        {
            string message = error.Message ?? "";
            if (message.Contains("Недостаточно места на компьютере")) return ProcessFailure.Summary(error);
            var unit = System.Text.RegularExpressions.Regex.Match(message,
                @"(?m)^WELT_NO_SPACE path=(\S+) required=([0-9]+) available=([0-9]+)\r?$");
            // Required rounds up and available rounds down: required=104857601 is 101 MiB and
            // available=1048575 is 0 MiB.
            if (unit.Success)
                return "Недостаточно места на ГУ в " + unit.Groups[1].Value + ": нужно " +
                    Math.Ceiling(double.Parse(unit.Groups[2].Value) / 1048576).ToString("0") + " МиБ; доступно " +
                    Math.Floor(double.Parse(unit.Groups[3].Value) / 1048576).ToString("0") +
                    " МиБ. Освободите место на ГУ и повторите установку.";
        }
        return null;
    }
}

/*
 * Replaces the app.asar in the folder above the service's own folder with a newer copy. A
 * background thread checks every 10 seconds for appHotUpdate\app.asar there; when neither that
 * file nor the current app.asar is locked, it moves the new file over the old one and deletes the
 * update folder. OnStart sets the path and starts the thread, and OnStop raises a flag and waits
 * for the thread. Each step and each error is written to the event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
namespace ShareMessageService
{
   public class Service1 : ServiceBase
   {
       private Thread _updateThread;
       private const int CheckIntervalSeconds = 10;
       /// <summary>
       /// UpdateLoop reads this flag only between sleeps, so a stop can wait up to one full
       /// interval.
       /// </summary>
       private bool _stopThread = false;
       private string _resourcesPath = "";
       private int _isHandling = 0; // 用Interlocked防止重入
       private IContainer components = null;

       public Service1()
       {
           InitializeComponent();
           this.CanStop = true;
           this.CanPauseAndContinue = false;
       }

       /// <summary>
       /// Errors are logged and swallowed, so the service still reports as started even if the
       /// thread never began.
       /// </summary>
       protected override void OnStart(string[] args)
       {
           try
           {
               EventLog.WriteEntry("服务启动中...", EventLogEntryType.Information);

               string exePath = typeof(Service1).Assembly.Location;
               string appFolder = Path.GetDirectoryName(exePath);
               // This takes the parent of the executable's folder: for an exe in X\svc\,
               // _resourcesPath is X.
               _resourcesPath = Path.GetDirectoryName(appFolder);
               EventLog.WriteEntry("资源路径: " + _resourcesPath, EventLogEntryType.Information);

               // A background thread does not keep the process alive, and OnStart returns at once
               // instead of running the loop itself.
               _updateThread = new Thread(UpdateLoop) { IsBackground = true };
               _updateThread.Start();

               EventLog.WriteEntry("服务启动成功，开始后台更新循环", EventLogEntryType.Information);
           }
           catch (Exception ex)
           {
               EventLog.WriteEntry("服务启动时出错: " + ex.Message + "\n堆栈: " + ex.StackTrace, EventLogEntryType.Error);
           }
       }

       private void UpdateLoop()
       {
           while (!_stopThread)
           {
               try
               {
                   CheckUpdateFiles();
               }
               catch (Exception ex)
               {
                   EventLog.WriteEntry("后台更新循环异常: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Error);
               }
               // The loop sleeps after every pass, failed ones included, so an error is retried 10
               // seconds later rather than in a tight loop.
               Thread.Sleep(CheckIntervalSeconds * 1000);
           }
       }

       /// <summary>
       /// Returns true only for sharing (32) or lock (33) violations in the low 16 bits of HResult;
       /// any other IO error propagates to the caller's catch.
       /// </summary>
       private bool IsFileLocked(string path)
       {
           try
           {
               // With FileShare.None the open fails if any other handle is open, so success means
               // no other process holds the file.
               using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
               return false;
           }
           catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33) // 共享冲突或锁定冲突
           {
               return true;
           }
       }

       private void CheckUpdateFiles()
       {
           // Exchange stores 1 and returns the old value; a 1 means a pass is still running, so
           // this one is skipped. The finally block resets the flag to 0.
           if (System.Threading.Interlocked.Exchange(ref _isHandling, 1) == 1)
           {
               EventLog.WriteEntry("更新处理中，跳过本次检测", EventLogEntryType.Information);
               return;
           }

           try
           {
               string updateDir = Path.Combine(_resourcesPath, "appHotUpdate");
               if (!Directory.Exists(updateDir)) return;

               string newAsar = Path.Combine(updateDir, "app.asar");
               string oldAsar = Path.Combine(_resourcesPath, "app.asar");
               if (!File.Exists(newAsar) || IsFileLocked(newAsar)) return; // 新文件未到齐或仍在写入，等下次再处理

               if (File.Exists(oldAsar) && IsFileLocked(oldAsar))
               {
                   // 文件被占用，等下次再处理
                   return;
               }

               // The old file is deleted first because File.Move throws when the destination
               // already exists.
               if (File.Exists(oldAsar))
               {
                   File.Delete(oldAsar);
                   EventLog.WriteEntry("已删除旧文件: " + oldAsar, EventLogEntryType.Information);
               }

               File.Move(newAsar, oldAsar);
               EventLog.WriteEntry("已更新文件: " + newAsar + " -> " + oldAsar, EventLogEntryType.Information);

               // This runs only after the move succeeds; an exception earlier leaves the update
               // folder in place for the next pass.
               Directory.Delete(updateDir, true);
               EventLog.WriteEntry("已删除更新目录: " + updateDir, EventLogEntryType.Information);
           }
           catch (Exception ex)
           {
               EventLog.WriteEntry("更新文件异常: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Error);
           }
           finally
           {
               System.Threading.Interlocked.Exchange(ref _isHandling, 0);
           }
       }


       protected override void OnStop()
       {
           try
           {
               _stopThread = true;
               // Join has no timeout, so OnStop blocks until the loop wakes and sees the flag.
               _updateThread?.Join(); // 等待线程退出
               EventLog.WriteEntry("服务已停止", EventLogEntryType.Information);
               base.OnStop();
           }
           catch (Exception ex)
           {
               EventLog.WriteEntry("服务停止异常: " + ex.Message, EventLogEntryType.Error);
           }
       }

       protected override void Dispose(bool disposing)
       {
           if (disposing && (components != null))
           {
               components.Dispose();
           }
           base.Dispose(disposing);
       }

       private void InitializeComponent()
       {
           components = new System.ComponentModel.Container();
           this.ServiceName = "Service1";
       }
   }

}

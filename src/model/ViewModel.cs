/*
 * Provides change notification for bindings and models one folder-compression job. Task.run
 * executes on MainWindow's worker thread. It counts the folder's entries, starts the archiver with
 * redirected streams, and blocks until the archiver exits while the output handlers log lines,
 * advance Progress and flag errors. On success, postProcess empties the folder and moves the
 * archive into it. Pause and Resume suspend and resume the archiver's threads through kernel32,
 * and Log marshals messages onto the UI dispatcher because the handlers run on other threads.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;

namespace BatchCompressor.model
{
    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed. Every setter below calls it after storing
        /// the new value.
        /// </summary>
        protected void NotifyPropertyChanged(String property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }

    /// <summary>
    /// State starts as PENDING, the enum's zero value, and becomes RUNNING in run, then DONE or
    /// FAILED. Pause and Resume switch between PAUSED and RUNNING, and CANCELLED is set from
    /// MainWindow.
    /// </summary>
    public class Task : ViewModel
    {
        public System.Collections.ObjectModel.ObservableCollection<String> Logs { get { return logs; } set { logs = value; NotifyPropertyChanged("Logs"); }}
        public TaskState State { get { return state; }
            set { 
                state = value; 
                NotifyPropertyChanged("State"); } }

        public enum TaskState
        {
            PENDING = 0,
            RUNNING = 1,
            PAUSED = 2, 
            FAILED = 3,
            CANCELLED = 4,
            DONE = 5
        }

        public int VolumeSplitKb { 
            get { return volumeSplitKb; }
            set { volumeSplitKb = value; 
                NotifyPropertyChanged("VolumeSplitKb"); } }
        public int CompressionLevel
        {
            get { return compressionLevel; }
            set { compressionLevel = value; 
                NotifyPropertyChanged("CompressionLevel"); }
        }

        public int Progress { get { return progress; } set { progress = value;
            NotifyPropertyChanged("Progress"); } }

        private TaskState state;
        private int progress;

        /// <summary>
        /// Set by any line on standard error. It is checked once the archiver exits to choose
        /// FAILED over DONE.
        /// </summary>
        private Boolean errorsFound = false;

        private System.Collections.ObjectModel.ObservableCollection<String> logs = new System.Collections.ObjectModel.ObservableCollection<string>();
        private int volumeSplitKb = 4194304;
        private int compressionLevel = 5;

        [Flags]
        public enum ThreadAccess : int
        {
            TERMINATE = (0x0001),
            SUSPEND_RESUME = (0x0002),
            GET_CONTEXT = (0x0008),
            SET_CONTEXT = (0x0010),
            SET_INFORMATION = (0x0020),
            QUERY_INFORMATION = (0x0040),
            SET_THREAD_TOKEN = (0x0080),
            IMPERSONATE = (0x0100),
            DIRECT_IMPERSONATION = (0x0200)
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr OpenThread(ThreadAccess dwDesiredAccess, bool bInheritHandle,
            uint dwThreadId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern uint SuspendThread(IntPtr hThread);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern int ResumeThread(IntPtr hThread);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObject);

        private String folderpath;
        private String rarPath;

        /// <summary>
        /// Also derives the archive path beside the folder: a FolderPath of D:\in\photos gives
        /// D:\in\photos.rar.
        /// </summary>
        public String FolderPath { get { return folderpath; } set { folderpath = value; rarPath = value + ".rar";
            NotifyPropertyChanged("FolderPath"); } }

        /// <summary>
        /// totalCount comes from CountFiles, and currentCount grows with each Adding or Updating
        /// line; both feed Progress.
        /// </summary>
        private long totalCount = 0;

        /// <summary>
        /// Counts every file and subdirectory beneath dir, recursively. Example: 3 files and 2
        /// subfolders holding 4 and 1 files give 4 + 1 + 3 + 2 = 10.
        /// </summary>
        private long CountFiles(String dir)
        {
            String[] folders = System.IO.Directory.GetDirectories(dir);
            String[] files = System.IO.Directory.GetFiles(dir);

            long count = 0;
            foreach (String folder in folders)
                count += CountFiles(folder);

            return count + files.Length + folders.Length;
           
        }


        private long currentCount = 0;

        /// <summary>
        /// Set in run before the process starts and cleared after it exits. Pause, Resume and
        /// Window_Closed act only while it is non-null.
        /// </summary>
        public System.Diagnostics.Process RunningProcess { get { return runningProcess; } }

      
        System.Diagnostics.Process runningProcess;

        public void run()
        {
            State = TaskState.RUNNING;

            // A folder missing when the task starts fails it without starting a process, and
            // postProcess is not reached.
            if (!System.IO.Directory.Exists(folderpath))
            {
                Log("Directory not found:" + folderpath);
                State = TaskState.FAILED;
                return;
            }

            totalCount = CountFiles(FolderPath);
            currentCount = 0;

            runningProcess = new System.Diagnostics.Process();

            runningProcess.StartInfo.FileName = MainWindow.RarPath;

            runningProcess.StartInfo.UseShellExecute = false;
            runningProcess.StartInfo.RedirectStandardOutput = true;
            runningProcess.StartInfo.RedirectStandardError = true;
            runningProcess.StartInfo.RedirectStandardInput = true;

            runningProcess.StartInfo.CreateNoWindow = true;
            // Example: level 5, split 1000 and folder D:\in\x give: a -ep1 -m5 -v1000k
            // "D:\in\x.rar" "D:\in\x".
            runningProcess.StartInfo.Arguments = "a -ep1 -m" + CompressionLevel + " -v" + VolumeSplitKb + "k " +
                '"' + rarPath + '"' + " " + '"' + FolderPath + '"';

          
            
            // Handlers are attached before Start. They run on thread-pool threads, which is why
            // Log goes through the dispatcher.
            runningProcess.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(
                p_ErrorDataReceived);
            runningProcess.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(p_OutputDataReceived);
            if (runningProcess.Start())
            {
                runningProcess.StandardInput.Write('\n');
                runningProcess.StandardInput.Flush();

                runningProcess.BeginErrorReadLine();
                runningProcess.BeginOutputReadLine();
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so errorsFound and the log are complete before the state is
                // chosen.
                runningProcess.WaitForExit();
                // Clearing this makes Pause, Resume and Window_Closed skip the process once it has
                // exited and been disposed.
                runningProcess.Dispose();
                runningProcess = null;
            }
            if(errorsFound)
                State = TaskState.FAILED;
            else
                State = TaskState.DONE;

            // Acts only on DONE, so a failed archive leaves the folder untouched.
            postProcess();

            

        }

        /// <summary>
        /// Deletes everything beneath folder but keeps folder itself, and keeps only top-level
        /// files ending in .nfo. Example: from a.nfo, b.txt and sub\c.nfo, it deletes b.txt,
        /// sub\c.nfo and sub, keeping a.nfo. Subfolders are emptied by recursion before
        /// Directory.Delete, which needs them empty.
        /// </summary>
        private void DeleteFolderContent(String folder, int depth = 0)
        {
            String[] files = System.IO.Directory.GetFiles(folder);
            foreach (String path in files)
            {
                if (!path.EndsWith(".nfo") || depth != 0)
                {
                    System.IO.File.Delete(path);
                }


            }
            String[] folders = System.IO.Directory.GetDirectories(folder);
            foreach (String path in folders)
            {
                DeleteFolderContent(path, depth + 1);
                System.IO.Directory.Delete(path);
            }
        }

        /// <summary>
        /// Turns a successful job into an archive inside the folder. The folder is emptied first
        /// and the archive moved in afterwards, so the deletion cannot remove it.
        /// </summary>
        private void postProcess()
        {
            if (State == TaskState.DONE)
            {
                try
                {
                    DeleteFolderContent(folderpath, 0);

                    String rarFileName = System.IO.Path.GetFileName(rarPath);

                    String dstPath = folderpath + "\\" + rarFileName;

                    // A single archive is moved when present. Otherwise the names X.part1.rar,
                    // X.part2.rar and so on are moved from 1 up until the first missing number;
                    // for example, three volumes stop at i = 4.
                    if (System.IO.File.Exists(rarPath))
                        System.IO.File.Move(rarPath, dstPath);
                    else
                    {
                        int i = 1;
                        while (true)
                        {
                            String rarPathPart = this.FolderPath + ".part" + i + ".rar";
                            rarFileName = System.IO.Path.GetFileName(rarPathPart);

                            dstPath = folderpath + "\\" + rarFileName;
                            if (!System.IO.File.Exists(rarPathPart))
                                break;
                            System.IO.File.Move(rarPathPart, dstPath);
                            i++;
                        }



                    }
                }
                catch (Exception e)
                {
                    // Any failure while deleting or moving marks the task FAILED and logs the
                    // exception. Files already deleted or moved stay as they are.
                    State = TaskState.FAILED;
                    Log(e.ToString());
                }
            }
            
        }

        /// <summary>
        /// The timestamp is taken on the calling thread. Invoke then blocks that thread until the
        /// line is added on the UI thread, where the ObservableCollection's change events must
        /// reach bindings.
        /// </summary>
        private void Log(String msg)
        {
            String date = String.Format("{0:d/M/yyyy HH:mm:ss}", DateTime.Now);
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(
                () =>
                {
                    logs.Add(date + " " + msg);
                }));
        }

        private void p_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {

            // A null Data marks the end of the stream and is ignored.
            if (e.Data != null)
            {
                Log(e.Data);
                
                System.Console.WriteLine(">" + e.Data);
                if (e.Data.IndexOf("Updating")!=-1 || e.Data.IndexOf("Adding")!=-1)
                {
                    currentCount++;
                    // One step per "Adding" or "Updating" line, capped at 100. Example: 37 of 148
                    // gives 25; an empty folder counts as 1, so its own "Adding" line gives 100.
                    Progress = (int)Math.Min((currentCount * 100) / Math.Max(totalCount, 1), 100);
                }
            }
            


        }

        private void p_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            
            if (e.Data != null)
            {
                Log(e.Data);

                System.Console.WriteLine(">>" + e.Data);

                // Any error line fails the task. A line offering [A]bort is answered by writing A
                // to the archiver's input.
                errorsFound = true;
                if (e.Data.IndexOf("[A]bort") != -1)
                {
                    runningProcess.StandardInput.Write('A');
                    runningProcess.StandardInput.Flush();
                }
            }
            


        }


        /// <summary>
        /// Acts only while a process exists, so pending or finished tasks keep their state.
        /// </summary>
        public void Pause()
        {
            if (RunningProcess != null)
            {
                SuspendProcess(RunningProcess);
                State = TaskState.PAUSED;
            }
        }

        public void Resume()
        {
            if (RunningProcess != null)
            {
                ResumeProcess(RunningProcess);
                State = TaskState.RUNNING;
            }
            
        }

        /// <summary>
        /// Opens each thread with the suspend/resume right, suspends it and closes the handle. A
        /// thread that cannot be opened ends the loop, leaving later threads running. A process
        /// with an empty name is skipped.
        /// </summary>
        private void SuspendProcess(System.Diagnostics.Process proc)
        {

            if (proc.ProcessName == string.Empty)
                return;


            foreach (System.Diagnostics.ProcessThread pT in proc.Threads)
            {
                IntPtr pOpenThread = OpenThread(ThreadAccess.SUSPEND_RESUME, false, (uint)pT.Id);

                if (pOpenThread == IntPtr.Zero)
                {
                    break;
                }

                SuspendThread(pOpenThread);
                CloseHandle(pOpenThread);
            }
            
        }
        /// <summary>
        /// Mirrors SuspendProcess: each ResumeThread lowers a thread's suspend count by one,
        /// undoing one SuspendThread.
        /// </summary>
        private void ResumeProcess(System.Diagnostics.Process proc)
        {
            if (proc.ProcessName == string.Empty)
                return;

            foreach (System.Diagnostics.ProcessThread pT in proc.Threads)
            {
                IntPtr pOpenThread = OpenThread(ThreadAccess.SUSPEND_RESUME, false, (uint)pT.Id);

                if (pOpenThread == IntPtr.Zero)
                {

                    break;
                }

                ResumeThread(pOpenThread);
                CloseHandle(pOpenThread);
            }
        }


    }
}

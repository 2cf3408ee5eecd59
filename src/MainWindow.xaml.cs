/*
 * Queues dropped folders for compression by an external archiver and runs them one at a time on a
 * background thread. A drop passes each folder to AddTask, which puts a new Task into model.Tasks
 * (the list the grid shows) and into taskQueue, then signals taskAdded. ThreadLoop takes tasks
 * from the queue and runs them. Pause closes the runWorker gate and suspends running processes.
 * Settings are loaded from the ini file on initialization and saved on close, and each Task reads
 * the static RarPath when it starts its process.
 */
using BatchCompressor.model;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BatchCompressor
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created and started in Window_Initialized. Window_Closed aborts it and clears the field,
        /// since ThreadLoop has no exit of its own.
        /// </summary>
        Thread threadWorker;

        /// <summary>
        /// Static so Task.run can read it when it launches the archiver. tbRarPath_TextChanged
        /// keeps it equal to the text box, so each queued task uses whatever path is set when it
        /// starts.
        /// </summary>
        public static String RarPath;

        MainViewModel model = new MainViewModel();
        /// <summary>
        /// Only the worker dequeues, and the grid shows model.Tasks instead, so a task can leave
        /// one collection without leaving the other.
        /// </summary>
        ConcurrentQueue<Task> taskQueue = new ConcurrentQueue<Task>();

        /// <summary>
        /// Auto-reset: a Set made while the worker is busy stays signalled. Its next WaitOne then
        /// returns at once, so a task added mid-run is not missed.
        /// </summary>
        AutoResetEvent taskAdded = new AutoResetEvent(false);
        /// <summary>
        /// Starts signalled. Pause resets it so ThreadLoop blocks once the current task finishes,
        /// and Resume sets it again.
        /// </summary>
        ManualResetEvent runWorker = new ManualResetEvent(true);

        Utils.IniFile ini = new Utils.IniFile("BatchCompressor.ini");

        public MainWindow()
        {
            InitializeComponent();        
        }


        /// <summary>
        /// VolumeSplitKb is the parsed text-box value, so text that does not parse is saved as the
        /// fallback number.
        /// </summary>
        private void SaveIni()
        {
            ini.IniWriteValue("rar", "CompressionLevel", cbCompressionLevel.SelectedIndex.ToString());
            ini.IniWriteValue("rar", "VolumeSplitKb", VolumeSplitKb.ToString());
            ini.IniWriteValue("rar", "path", tbRarPath.Text);
        }

        private void LoadIni()
        {
            

            RarPath = ini.IniReadValue("rar", "path");
            // An empty entry falls back to the default install path, preferring the (x86) location
            // only when the executable exists there. The first path is taken without checking.
            if (RarPath.Length == 0)
            {
                RarPath = "C:\\Program Files\\WinRAR\\RAR.exe";
                if(System.IO.File.Exists("C:\\Program Files (x86)\\WinRAR\\RAR.exe"))
                {
                    RarPath = "C:\\Program Files (x86)\\WinRAR\\RAR.exe";
                }
            }

            String volumeSplit = ini.IniReadValue("rar", "VolumeSplitKb" );
            // A value that fails to parse is dropped, leaving the view model's default in place.
            if (volumeSplit.Length!=0)
            {
                try
                {
                    this.model.VolumeSplitKb = int.Parse(volumeSplit);
                }
                catch (Exception) { }
            }
            String compressionLevel = ini.IniReadValue("rar", "CompressionLevel");
            if(compressionLevel.Length!=0)
            {
                try
                {
                    this.model.CompressionLevel = int.Parse(compressionLevel);
                }
                catch(Exception) { }
            }
        }

        /// <summary>
        /// Tasks is created before DataContext is set, so bound controls and the selection handlers
        /// see a collection. The worker starts last, after settings are loaded. Setting
        /// tbRarPath.Text fires tbRarPath_TextChanged, which writes the same value back to RarPath.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            this.model.Tasks = new System.Collections.ObjectModel.ObservableCollection<Task>();

            LoadIni();

            tbRarPath.Text = RarPath;

            DataContext = model;

            threadWorker = new Thread(new ThreadStart(ThreadLoop));
            threadWorker.Start();
        }

        /// <summary>
        /// Stops the worker first so it cannot start another task, then kills any archiver still
        /// running and saves settings.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (threadWorker != null)
            {
                threadWorker.Abort();
                threadWorker = null;
            }

            foreach (Task t in model.Tasks)
            {
                if (t.RunningProcess != null)
                    t.RunningProcess.Kill();
            }

            SaveIni();
        }

        private void AddTask(String filename)
        {
            // Duplicates are detected by exact path string among listed tasks, so a task removed
            // by Clear or Cancel no longer blocks a re-add.
            foreach (Task t in model.Tasks)
            {
                if(t.FolderPath == filename)
                {
                    MessageBox.Show("Folder already queued", "Already queued", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }
            // The task copies the current level and split size. Later edits reach it through the
            // SelectionChanged and TextChanged handlers.
            Task newTask = new Task();
            newTask.FolderPath = filename;
            newTask.CompressionLevel = cbCompressionLevel.SelectedIndex;
            newTask.VolumeSplitKb = VolumeSplitKb;

            this.model.Tasks.Add(newTask);
            taskQueue.Enqueue(newTask);
            taskAdded.Set();
        }



        private void dataGrid1_Drop(object sender, DragEventArgs e)
        {
            // The whole drop is refused when the archiver path does not exist. Otherwise only
            // directories are queued, and dropped files are skipped.
            if(!System.IO.File.Exists(RarPath))
            {
                MessageBox.Show("Rar.exe not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
                foreach (String filename in files)
                {
                    if (System.IO.Directory.Exists(filename))
                    {
                        AddTask(filename);
                    }
                }
            }
        }


        /// <summary>
        /// Runs each task synchronously on this thread, so tasks never overlap. Example: with A and
        /// B queued, A runs and the count is 1, so there is no wait. Then B runs, the count is 0
        /// and the loop blocks on taskAdded. Tasks no longer PENDING are dequeued and skipped.
        /// </summary>
        public void ThreadLoop()
        {
            while (true)
            {
                Task t = null;
                if (taskQueue.TryDequeue(out t))
                {
                    if(t.State == Task.TaskState.PENDING)
                        t.run();
                }
                if(taskQueue.Count == 0)
                {
                    Console.WriteLine("Wait new task...");
                    taskAdded.WaitOne();
                }

                runWorker.WaitOne();
            }
        }

        private void tbRarPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            RarPath = tbRarPath.Text;
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            // Pausing resets the gate and suspends each task that has a running process; tasks
            // with none keep their state. Resuming reverses both.
            paused = !paused;
            if(paused)
            {
                (sender as Button).Content = "Resume";
                runWorker.Reset();

                foreach (Task t in model.Tasks)
                    t.Pause();
            }
            else
            {
                (sender as Button).Content = "Pause";
                runWorker.Set();

                foreach (Task t in model.Tasks)
                    t.Resume();
            }

        }

        private Boolean paused = false;

        /// <summary>
        /// Parsed on every read. Text that is empty, non-numeric or too large for an int yields the
        /// same default the models use.
        /// </summary>
        private int VolumeSplitKb
        {
            get
            {
                try
                {
                    return int.Parse(tbVolumeSplit.Text);
                }
                catch (Exception)
                {
                    return 4194304;
                }
            }
        }

        /// <summary>
        /// Applies to every listed task. A task reads its settings only when run builds the
        /// archiver arguments, so only tasks not yet started are affected.
        /// </summary>
        private void cbCompressionLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.model != null && this.model.Tasks != null)
            {
                foreach (Task t in model.Tasks)
                {
                    t.CompressionLevel = cbCompressionLevel.SelectedIndex;
                }
            }
        }

        private void tbVolumeSplit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.model!=null && this.model.Tasks!=null)
            {
                foreach (Task t in model.Tasks)
                {
                    t.VolumeSplitKb = VolumeSplitKb;
                }
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Only DONE and FAILED tasks are removed. They are collected first because removing
            // from the collection while enumerating it would throw.
            System.Collections.Generic.List<Task> tasksToClear = new System.Collections.Generic.List<Task>();
            foreach (Task task in model.Tasks) {
                if (task.State == Task.TaskState.DONE || task.State == Task.TaskState.FAILED)
                {
                    tasksToClear.Add(task);
                }
            }
            foreach (Task task in tasksToClear)
            {
                model.Tasks.Remove(task);
            }
        }

        private void dataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if(dataGrid1.SelectedItem!=null)
            {
                Task selectedTask = dataGrid1.SelectedItem as Task;
                LogWindow wndlg = new LogWindow();
                // The modal log dialog gets the selected task as its data context, with this
                // window as owner.
                wndlg.DataContext = selectedTask;
                wndlg.Owner = this;
                wndlg.ShowDialog();
                
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrid1.SelectedItem != null)
            {
                System.Collections.Generic.List<Task> tasksToRemove = new System.Collections.Generic.List<Task>();
                foreach (Task task in dataGrid1.SelectedItems) {
                    // Only pending tasks can be cancelled. They stay in taskQueue, and the worker
                    // skips them because their state is no longer PENDING.
                    if (task.State == Task.TaskState.PENDING)
                    {
                        task.State = Task.TaskState.CANCELLED;
                        tasksToRemove.Add(task);
                    }
                }
                // Removal happens in a second pass because removing rows changes SelectedItems,
                // which the first loop enumerates.
                foreach (Task task in tasksToRemove) {
                    model.Tasks.Remove(task);
                }
            }
        }
    }
}

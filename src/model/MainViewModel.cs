/*
 * Holds the window's task list and the default level and split size. Every setter raises a change
 * notification so bound controls refresh, and MainWindow overwrites the defaults from the ini
 * file.
 */
using System.Collections.ObjectModel;

namespace BatchCompressor.model
{
    class MainViewModel : ViewModel
    {
        private ObservableCollection<Task> tasks;
        public ObservableCollection<Task> Tasks { get { return tasks; } set { tasks = value; NotifyPropertyChanged("Tasks"); } }

        public int CompressionLevel { get { return compressionLevel; } set { compressionLevel = value; 
                NotifyPropertyChanged("CompressionLevel"); } }
        public int VolumeSplitKb { get { return volumeSplitKb; } set { volumeSplitKb = value;
                NotifyPropertyChanged("VolumeSplitKb"); } }

        private int compressionLevel = 5;

        private int volumeSplitKb = 4194304;
    }
}

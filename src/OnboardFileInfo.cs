/*
 * Bindable list item for a file taken from either the local disk or the remote list, carrying a
 * selection flag and a match state the UI can watch. Name, FullName and LastWriteTime are fixed at
 * construction. Only IsSelected and FileMatchStatus change, and each raises PropertyChanged only
 * when its new value differs from the old.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorbeVan
{
    public class OnboardFileInfo : INotifyPropertyChanged
    {
        #region Variables
        private bool _isSelected;
        private FileMatchType _fileMatchStatus;
        #endregion

        #region Constructors
        public OnboardFileInfo(FileInfo LocalFile)
        {
            Name = LocalFile.Name;
            FullName = LocalFile.FullName;
            LastWriteTime = LocalFile.LastWriteTime;
        }

        /// <summary>
        /// The remote entry carries only a name, so here FullName is that bare name rather than a
        /// local path.
        /// </summary>
        public OnboardFileInfo(RemoteFileInfo RemoteFile)
        {
            Name = RemoteFile.FileName;
            FullName = RemoteFile.FileName;
            LastWriteTime = RemoteFile.LastWriteTime;
        }
        #endregion

        #region Code Generated Properties & Methods
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "")
        {
            // Returning early on equal values means setting the same value twice raises only one
            // change event.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // CallerMemberName supplies the calling property's name, so the event names IsSelected
            // or FileMatchStatus as the property that changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public string Name { get; }
        public string FullName { get; }
        public DateTime LastWriteTime { get; }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                SetProperty(ref _isSelected, value);
            }
        }
        public FileMatchType FileMatchStatus
        {
            get
            {
                return _fileMatchStatus;
            }
            set
            {
                SetProperty(ref _fileMatchStatus, value);
            }
        }
        #endregion
    }
}

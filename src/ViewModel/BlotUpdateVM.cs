/*
 * Builds a list of blot and text definitions that are newer than the ones the program already
 * knows, then imports the rows the user leaves selected. The list comes from one of two sources: a
 * local XML file chosen in a dialog, or a resources.xml downloaded from Settings.DownloadURL.
 * PopulateUpdatableItems decides whether the file is a resources index or a single blot file and
 * passes it to the matching parser. Each parser compares versions against the XMLVersionTable.
 * Submit then fetches each selected row's file from the source recorded in _updateFrom and
 * _localUpdateRoot, hands it to the MainWindowVM import methods, refreshes the blots and sends the
 * close message.
 */
using System;
using System.Xml;
using System.Linq;
using System.Windows;
using MvvmFoundation.Wpf;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Galtevik.Model;
using System.IO;
using System.Windows.Forms;
using Galtevik.Resources;
using Settings = Galtevik.Model.Settings;
using Galtevik.View;
using System.Net;

namespace Galtevik.ViewModel
{
    class BlotUpdateVM : ObservableObject
    {
        public enum UpdatableType { Blot, Text }

        /// <summary>
        /// One row of the update list. OldVersion and OldFilename hold whatever the version table
        /// lookup wrote out, even when the table does not know the item. NewFilename is resolved
        /// later, either against the download URL or against the local folder.
        /// </summary>
        public class UpdateInfo : ObservableObject
        {
            private bool _selected = false;
            /// <summary>
            /// Change notification is raised only on a real change. OkCommand's can-execute counts
            /// the rows that have this flag set.
            /// </summary>
            public bool Selected
            {
                get { return _selected; }
                set 
                {
                    if(_selected != value)
                    {
                        _selected = value;
                        RaisePropertyChanged("Selected");
                    }
                }
            }

            public UpdatableType Type { get; set; }
            public string ProtocolType { get; set; }
            public string ProtocolName { get; set; }
            public Version NewVersion { get; set; }
            public Version OldVersion { get; set; }
            public string NewFilename { get; set; }
            public string OldFilename { get; set; }
        }

        private enum UpdateFrom
        {
            Local, Internet
        }

        private MainWindowVM _mainWindowVM;
        private XMLVersionTable _versionTable;

        /// <summary>
        /// Set by whichever load succeeded last. Submit reads it to choose between downloading each
        /// row and reading it from the local folder.
        /// </summary>
        private UpdateFrom _updateFrom;
        /// <summary>
        /// Folder of the chosen local file. ResolveLocalFile resolves row file names against it.
        /// </summary>
        private string _localUpdateRoot;

        private MvvmFoundation.Wpf.RelayCommand _updateLocalCommand;
        private MvvmFoundation.Wpf.RelayCommand _updateDownloadCommand;
        private MvvmFoundation.Wpf.RelayCommand _okCommand;

        public ObservableCollection<UpdateInfo> UpdatableItems { get; set; }

        public ICommand UpdateLocalCommand
        {
            get
            {
                // Created lazily and cached. It has no can-execute predicate, so the local import
                // is always enabled.
                return _updateLocalCommand ?? (_updateLocalCommand = new RelayCommand(() =>
                {
                    LocalResoures();
                }));
            }
        }

        public ICommand UpdateDownloadCommand
        {
            get
            {
                // Enabled only while the main view model reports GodNotBusy.
                return _updateDownloadCommand ?? (_updateDownloadCommand = new RelayCommand(() =>
                {
                    DownloadResources();
                }, () => _mainWindowVM.GodNotBusy));
            }
        }


        public ICommand OkCommand
        {
            get
            {
                // Needs GodNotBusy and at least one selected row. If nothing is selected, the
                // button stays disabled.
                return _okCommand ?? (_okCommand = new RelayCommand(() =>
                {
                    Submit();
                }, () => _mainWindowVM.GodNotBusy && UpdatableItems.Count(i => i.Selected) > 0));
            }
        }

        public BlotUpdateVM(MainWindowVM mainWindowVM_, XMLVersionTable versions_)
        {
            _mainWindowVM = mainWindowVM_;
            _versionTable = versions_;
            UpdatableItems = new ObservableCollection<UpdateInfo>();
        }

        /// <summary>
        /// True only if the text loads as XML and has a web_resources element under
        /// test_line_clinical_diagnostics. A load error gives false. The null XmlResolver stops
        /// external references from being resolved.
        /// </summary>
        private bool IsResourcesXML(string xml_)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml_);
                return doc.SelectSingleNode("test_line_clinical_diagnostics/web_resources") != null;
            }
            catch(Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// The same test for a single blot document. It is true when at least one blot element
        /// exists under immunoblot/blots.
        /// </summary>
        private bool IsBlotXML(string xml_)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml_);
                return doc.SelectSingleNode("test_line_clinical_diagnostics/immunoblot/blots/blot") != null;
            }
            catch(Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Tries the same content both as a blot and as a text definition, each in its own try, so
        /// a failure in one attempt does not stop the other. A row is added when the table does not
        /// know the item or holds a lower version. Equal versions add nothing.
        /// </summary>
        private void ParseBlotXML(string filename_)
        {
            UpdatableItems.Clear();

            using (StreamReader reader = new StreamReader(filename_))
            {
                string xmlContent = reader.ReadToEnd();
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(xmlContent);
                    // Only the bare file name is stored. Submit resolves it against the folder
                    // stored just below.
                    string newFilename = Path.GetFileName(filename_);
                    _localUpdateRoot = Path.GetDirectoryName(filename_);
                    string protocolType, blotName, oldFilename;
                    Version xmlVersion, fileVersion;
                    try
                    {
                        _versionTable.ParseBlotXml(xmlContent, out protocolType, out blotName, out xmlVersion);
                        // Short-circuit evaluation: when the lookup fails, the version comparison
                        // is never evaluated. Example: table 1.2 and file 1.3 give a row; table
                        // 1.3 and file 1.3 give none.
                        if (!_versionTable.GetBlotVersionAndFile(protocolType, blotName, out fileVersion, out oldFilename) || fileVersion < xmlVersion)
                        {
                            UpdatableItems.Add(new UpdateInfo() { Type = UpdatableType.Blot, ProtocolType = protocolType, ProtocolName = blotName, OldVersion = fileVersion, NewVersion = xmlVersion, OldFilename = oldFilename, NewFilename = newFilename, Selected = true });
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Runs whether or not the blot attempt threw, since that exception was
                    // swallowed above.
                    try
                    {
                        _versionTable.ParseTextXml(xmlContent, out protocolType, out blotName, out xmlVersion);
                        if (!_versionTable.GetTextVersionAndFile(protocolType, blotName, out fileVersion, out oldFilename) || fileVersion < xmlVersion)
                        {
                            UpdatableItems.Add(new UpdateInfo() { Type = UpdatableType.Text, ProtocolType = protocolType, ProtocolName = blotName, OldVersion = fileVersion, NewVersion = xmlVersion, OldFilename = oldFilename, NewFilename = newFilename, Selected = true });
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The file parsed, but neither attempt produced a row, meaning nothing in it
                    // is newer. This is shown as a warning rather than an error.
                    if (UpdatableItems.Count == 0)
                    {
                        TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), AppErrorMessages.BlotUpdateVersionWarning, AppErrorMessages.MessageBoxCaptionError,
                                                           TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Warning);
                    }
                }
                catch (Exception)
                {
                    // Reached when the content fails to load as XML here.
                    TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), AppErrorMessages.ParsingFileError, AppErrorMessages.MessageBoxCaptionError,
                                                           TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reads the resources index. Every blot/blot and texts/text entry is compared with the
        /// table using the same newer-or-unknown rule. A missing attribute or a malformed version
        /// throws into one parsing error, and rows added before that point stay in the list.
        /// </summary>
        private void ParseResourcesXML(string xml_)
        {
            UpdatableItems.Clear();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xml_);
                XmlNode resourcesElement = doc.SelectSingleNode("test_line_clinical_diagnostics/web_resources");

                foreach (XmlNode blotElement in resourcesElement.SelectNodes("blots/blot"))
                {
                    string protocolType = blotElement.Attributes["protocol"].Value;
                    string blotName = blotElement.Attributes["name"].Value;
                    // The Version parser needs at least major.minor: "1.2" parses, while "1"
                    // throws and ends the whole parse.
                    Version xmlVersion = new Version(blotElement.Attributes["version"].Value);
                    string newFilename = blotElement.Attributes["file"].Value;

                    Version fileVersion;
                    string oldFilename;
                    if (!_versionTable.GetBlotVersionAndFile(protocolType, blotName, out fileVersion, out oldFilename) || fileVersion < xmlVersion)
                    {
                        UpdatableItems.Add(new UpdateInfo() { Type = UpdatableType.Blot, ProtocolType = protocolType, ProtocolName = blotName, OldVersion = fileVersion, NewVersion = xmlVersion, OldFilename = oldFilename, NewFilename = newFilename, Selected = true });
                    }
                }

                foreach (XmlNode textElement in resourcesElement.SelectNodes("texts/text"))
                {
                    string protocolType = textElement.Attributes["protocol"].Value;
                    // Texts are keyed by their "blot" attribute rather than by "name".
                    string blotName = textElement.Attributes["blot"].Value;
                    Version xmlVersion = new Version(textElement.Attributes["version"].Value);
                    string newFilename = textElement.Attributes["file"].Value;

                    Version fileVersion;
                    string oldFilename;
                    if (!_versionTable.GetTextVersionAndFile(protocolType, blotName, out fileVersion, out oldFilename) || fileVersion < xmlVersion)
                    {
                        UpdatableItems.Add(new UpdateInfo() { Type = UpdatableType.Text, ProtocolType = protocolType, ProtocolName = blotName, OldVersion = fileVersion, NewVersion = xmlVersion, OldFilename = oldFilename, NewFilename = newFilename, Selected = true });
                    }
                }
            }
            catch (Exception)
            {
                TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), AppErrorMessages.ParsingFileError, AppErrorMessages.MessageBoxCaptionError,
                                                       TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Error);
            }
        }

        /// <summary>
        /// Fetches fileName from Settings.DownloadURL into an Immunoblot folder under the temp path
        /// and returns the local path. On failure it shows a download error and returns null.
        /// Path.GetFileName keeps only the last segment, so "blots/a.xml" is saved as a.xml.
        /// </summary>
        private string DownloadFile(string fileName)
        {
            string filePath = Settings.DownloadURL + "/" + fileName;
            string resultPath = Path.Combine(Path.GetTempPath(), @"Immunoblot\");
            Directory.CreateDirectory(resultPath);
            string resultFile = Path.Combine(resultPath, Path.GetFileName(fileName));
            try
            {
                using (WebClient client = new WebClient())
                {
                    switch (Settings.ProxyType)
                    {
                        case ProxyType.None:
                            // A WebProxy without an address means requests are not routed through
                            // a proxy. Any ProxyType not listed here leaves the WebClient default
                            // in place.
                            client.Proxy = new WebProxy();
                            break;
                        case ProxyType.SystemDefault:
                            client.Proxy = WebRequest.GetSystemWebProxy();
                            break;
                        case ProxyType.Manual:
                            string prefix = "http://";
                            string proxyUrl = Settings.ProxyAddress;
                            if (proxyUrl.Length > 0 && proxyUrl.IndexOf(prefix) == 0)
                            {
                                proxyUrl = proxyUrl.Substring(prefix.Length);
                            }
                            client.Proxy = new WebProxy(proxyUrl, (int)Settings.ProxyPort);
                            break;
                    }
                    client.DownloadFile(filePath, resultFile);
                    return resultFile;
                }
            }
            catch (Exception)
            {
                TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), AppErrorMessages.DownloadFailed, AppErrorMessages.MessageBoxCaptionError,
                                                           TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Error);
            }
            return null;
        }

        private void LocalResoures()
        {
            // RestoreDirectory puts the process's current directory back after the dialog closes.
            // Cancelling leaves the list and the source unchanged.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = Import.UpdateBlotsTitle;
            ofd.Filter = Import.XMLFileFilter;
            ofd.InitialDirectory = Settings.BlotUpdateDialogPath;
            ofd.RestoreDirectory = true;
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _updateFrom = UpdateFrom.Local;
                // Recorded before population so that Submit looks up row files next to the chosen
                // file.
                _localUpdateRoot = Path.GetDirectoryName(ofd.FileName);
                PopulateUpdatableItems(ofd.FileName);
            }
        }

        private void DownloadResources()
        {
            // The index is always fetched under this fixed name. If the download fails, nothing
            // changes, because DownloadFile has already reported the failure.
            string fileName = "resources.xml";
            string filePath = DownloadFile(fileName);
            if(filePath != null)
            {
                // Set only after a successful download, so the rows are fetched from the internet.
                _updateFrom = UpdateFrom.Internet;
                PopulateUpdatableItems(filePath);
            }
        }

        /// <summary>
        /// If the file does not exist, nothing happens and no message is shown. The resources check
        /// runs first. ParseBlotXML reopens the file by name rather than reusing the text read
        /// here.
        /// </summary>
        private void PopulateUpdatableItems(string fileName)
        {
            if(File.Exists(fileName))
            {
                using (StreamReader reader = new StreamReader(fileName))
                {
                    string xml_ = reader.ReadToEnd();
                    if (IsResourcesXML(xml_))
                    {
                        ParseResourcesXML(xml_);
                    }
                    else if (IsBlotXML(xml_))
                    {
                        ParseBlotXML(fileName);
                    }
                    else
                    {
                        // The rows of an earlier list would be looked up under the new source, so they go.
                        UpdatableItems.Clear();
                        TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), AppErrorMessages.ParsingFileError, AppErrorMessages.MessageBoxCaptionError,
                                                           TaskDialogInterop.TaskDialogCommonButtons.Ok, TaskDialogInterop.VistaTaskDialogIcon.Error);
                    }
                }
            }
        }

        private string ResolveLocalFile(string fileName)
        {
            string root = Path.GetFullPath(_localUpdateRoot);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(root, fileName));
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// Imports the selected rows in list order under a wait cursor. A row whose file cannot be
        /// obtained is skipped and the loop continues. The refresh and the close message run even
        /// if every row was skipped.
        /// </summary>
        private void Submit()
        {
            using (new WaitCursor())
            {
                foreach (UpdateInfo item in UpdatableItems)
                {
                    if (item.Selected)
                    {
                        string filePath = null;
                        if (_updateFrom == UpdateFrom.Internet)
                        {
                            // Each selected row is downloaded separately to the temp folder before
                            // it is imported.
                            filePath = DownloadFile(item.NewFilename);
                            if (filePath == null)
                            {
                                // A failed download was reported by DownloadFile; the row is skipped.
                                continue;
                            }
                        }
                        else
                        {
                            filePath = ResolveLocalFile(item.NewFilename);
                            if (filePath == null)
                            {
                                // A name that resolves outside the local folder is skipped without
                                // a message.
                                continue;
                            }
                        }

                        if (item.Type == UpdatableType.Blot)
                        {
                            _mainWindowVM.ImportBlotFile(filePath);
                        }
                        else if (item.Type == UpdatableType.Text)
                        {
                            _mainWindowVM.ImportTextFile(filePath);
                        }
                    }
                }
            }

            // Refreshes once after all imports instead of once per row.
            _mainWindowVM.ProtocolInfoVM.RefreshBlots();
            // The dialog is closed by broadcasting this exact string through the application
            // messenger.
            App.Messenger.NotifyColleagues("Close blot update dialog");
        }
    }
}

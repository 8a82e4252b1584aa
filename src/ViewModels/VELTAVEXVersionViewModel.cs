/*
 * Drives a WPF cascade from client to workflow to version, then saves the Word document for the
 * chosen version. The constructor starts LoadAllAsync, which fills Clients and selects the first
 * one. That setter starts the workflow load, which selects the first workflow, and that setter
 * starts the version load. Version strings map to their HubDocumentInfo through _versionToDoc,
 * which feeds the detail bindings and the download. Each load clears the levels below it first,
 * and the workflow and version loads drop their results if the selection changed while they were
 * awaiting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using TorleVex.Services;

namespace TorleVex.ViewModels
{
    public class VELTAVEXVersionViewModel : INotifyPropertyChanged
    {
        private readonly HubService _hubService;

        // ----- Backing fields -----
        private const string EMPTY_LABEL = "No VELTAVEX versions available";
        private bool _isLoading;
        private string _statusMessage;
        private string _errorMessage;

        private HubClientInfo _selectedClient;
        private HubWorkflowInfo _selectedHubWorkflow;
        private string _selectedVeltavexVersion;

        // Document info tied to the currently selected version
        private HubDocumentInfo _selectedDocumentInfo;

        // ----- PropertyChanged -----
        public event PropertyChangedEventHandler PropertyChanged;

        // ----- Exposed properties -----
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                // Asks WPF to re-evaluate command CanExecute states, so DownloadDocxCommand's
                // CanDownloadDocx check is re-run whenever the loading flag flips.
                CommandManager.InvalidateRequerySuggested();
            }
        }


        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }

        public HubClientInfo SelectedClient
        {
            get => _selectedClient;
            set
            {
                // This is a reference comparison, so assigning the same instance does not reload.
                // Going from a client to null does start the workflow load, which then takes its
                // no-client branch.
                if (_selectedClient == value) return;
                _selectedClient = value;
                OnPropertyChanged(nameof(SelectedClient));
                // The task is discarded; the load reports its own failures through ErrorMessage
                // rather than to the caller.
                _ = LoadWorkflowsForSelectedClientAsync();
            }
        }

        public HubWorkflowInfo SelectedHubWorkflow
        {
            get => _selectedHubWorkflow;
            set
            {
                if (_selectedHubWorkflow == value) return;
                _selectedHubWorkflow = value;
                OnPropertyChanged(nameof(SelectedHubWorkflow));
                _ = LoadVersionsForSelectedWorkflowAsync();
            }
        }

        public string SelectedVeltavexVersion
        {
            get => _selectedVeltavexVersion;
            set
            {
                // There is no equality guard here, so assigning the same string again still
                // resolves the document and raises all the notifications.
                _selectedVeltavexVersion = value;

                // Update the tied-to-version document info
                UpdateSelectedDocument();

                OnPropertyChanged(nameof(SelectedVeltavexVersion));
                OnPropertyChanged(nameof(CanDownloadDocx));
                OnPropertyChanged(nameof(HasSelectedDocument)); // helper for UI
            }
        }

        /// <summary>
        /// Document info for the currently selected version (built on selection).
        /// </summary>
        public HubDocumentInfo SelectedDocumentInfo
        {
            get => _selectedDocumentInfo;
            private set
            {
                _selectedDocumentInfo = value;
                OnPropertyChanged(nameof(SelectedDocumentInfo));
                OnPropertyChanged(nameof(SelectedDocumentAuthor));
                OnPropertyChanged(nameof(HasSelectedDocument));
                OnPropertyChanged(nameof(SelectedPublishStatus));
                OnPropertyChanged(nameof(IsSelectedDocumentPublished));
                OnPropertyChanged(nameof(SelectedPublishedBy));
                OnPropertyChanged(nameof(SelectedPublishedDate));
            }
        }

        /// <summary>Cleaner binding for UI insights.</summary>
        public string SelectedDocumentAuthor
        {
            // Prefers the creator's name, falls back to the id as text, and ends at an empty
            // string, so this binding never yields null.
            get => SelectedDocumentInfo?.CreatedByName ?? SelectedDocumentInfo?.CreatedById?.ToString() ?? string.Empty;
        }

        /// <summary>Helpful binding for UI enable/collapse logic.</summary>
        public bool HasSelectedDocument => SelectedDocumentInfo != null;


        /// <summary>
        /// Comparing with true turns both a null document and a non-true flag into "No".
        /// </summary>
        public string SelectedPublishStatus => SelectedDocumentInfo?.IsPublished == true ? "Yes" : "No";
        public bool IsSelectedDocumentPublished => SelectedDocumentInfo?.IsPublished == true;
        /// <summary>
        /// Unlike SelectedDocumentAuthor, this yields null when neither a name nor an id is
        /// present.
        /// </summary>
        public string SelectedPublishedBy => SelectedDocumentInfo?.PublishedByName ?? SelectedDocumentInfo?.PublishedById?.ToString();
        public DateTime? SelectedPublishedDate => SelectedDocumentInfo?.PublishedDate;
        /// <summary>
        /// The placeholder counts as no version. With a workflow selected and "No VELTAVEX versions
        /// available" shown, this is false and the download is refused.
        /// </summary>
        public bool CanDownloadDocx => SelectedHubWorkflow != null && SelectedVeltavexVersion != null
                                     && !string.Equals(SelectedVeltavexVersion, EMPTY_LABEL, StringComparison.OrdinalIgnoreCase);

        // ----- Collections -----
        public ObservableCollection<HubClientInfo> Clients { get; } = new ObservableCollection<HubClientInfo>();
        public ObservableCollection<HubWorkflowInfo> HubWorkflows { get; } = new ObservableCollection<HubWorkflowInfo>();
        public ObservableCollection<string> VeltavexVersions { get; } = new ObservableCollection<string>();

        // ----- Cache: version(label) -> document info -----

        // Maps the string version (UI) to the full doc info
        private readonly Dictionary<string, HubDocumentInfo> _versionToDoc
            = new Dictionary<string, HubDocumentInfo>(StringComparer.OrdinalIgnoreCase);

        // ----- Commands -----
        public ICommand RefreshAllCommand { get; private set; }
        public ICommand DownloadDocxCommand { get; private set; }

        public VELTAVEXVersionViewModel()
        {
            // Without a shared AppServices.Hub, a HubService with default API and storage options
            // is built for this view model.
            _hubService = AppServices.Hub ?? new HubService(new HubApiOptions(), new HubStorageOptions(), AppServices.UserContext);

            RefreshAllCommand = new AsyncRelayCommand(_ => LoadAllAsync());
            // The second lambda gates execution on CanDownloadDocx, which is re-queried through
            // the IsLoading setter.
            DownloadDocxCommand = new AsyncRelayCommand(_ => DownloadSelectedDocxAsync(), _ => CanDownloadDocx);

            // The initial load is not awaited, so the constructor returns while clients are still
            // loading.
            _ = LoadAllAsync();
        }

        // ---------------------- Data loading ----------------------

        private async Task LoadAllAsync()
        {
            // ClearAll resets every list, selection and message before a refresh, so stale
            // workflows or versions never remain under new clients.
            ClearAll();
            IsLoading = true;
            ErrorMessage = null;
            StatusMessage = "Loading clients…";

            try
            {
                var clients = await _hubService.GetAuthorizedClientsAsync();
                // An empty or null result stops here with a message; the finally block still
                // clears IsLoading.
                if (clients == null || clients.Count == 0)
                {
                    StatusMessage = "No HUB clients available for your account.";
                    return;
                }

                foreach (var c in clients) Clients.Add(c);
                // Setting this starts the workflow load for the first client through the
                // SelectedClient setter.
                SelectedClient = Clients.Count > 0 ? Clients[0] : null;
                StatusMessage = "Select a workflow and version.";
            }
            catch (Exception ex)
            {
                ErrorMessage = "Failed to load clients: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadWorkflowsForSelectedClientAsync()
        {
            HubWorkflows.Clear();
            VeltavexVersions.Clear();
            // The version map is cleared together with the list, so no version from the previous
            // client can resolve a document.
            _versionToDoc.Clear();

            // Assigning null to a non-null workflow runs the version load's null branch, which
            // only clears and notifies.
            SelectedHubWorkflow = null;
            SelectedVeltavexVersion = null;
            SelectedDocumentInfo = null;

            // The client is captured so that it can be compared with SelectedClient after the
            // await below.
            var client = SelectedClient;
            if (client == null)
            {
                StatusMessage = "Select a client to see its workflows.";
                OnPropertyChanged(nameof(CanDownloadDocx));
                return;
            }

            IsLoading = true;
            ErrorMessage = null;
            StatusMessage = $"Loading workflows for {client.Name}…";

            try
            {
                var workflows = await _hubService.GetWorkflowsForClientAsync(client.Id);
                // A newer client was selected meanwhile; its own load fills the list.
                if (client != SelectedClient) return;
                foreach (var wf in workflows) HubWorkflows.Add(wf);

                // Selecting the first workflow starts its version load through the
                // SelectedHubWorkflow setter.
                SelectedHubWorkflow = HubWorkflows.Count > 0 ? HubWorkflows[0] : null;

                if (HubWorkflows.Count == 0)
                    StatusMessage = "No workflows found for this client.";
                else
                    StatusMessage = "Select a version.";
            }
            catch (Exception ex)
            {
                ErrorMessage = "Failed to load workflows: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(CanDownloadDocx));
            }
        }

        /// <summary>
        /// Load VELTAVEX versions for the selected workflow using GetDocumentInfosForWorkflowAsync.
        /// </summary>
        private async Task LoadVersionsForSelectedWorkflowAsync()
        {
            VeltavexVersions.Clear();
            _versionToDoc.Clear();
            SelectedVeltavexVersion = null;
            SelectedDocumentInfo = null;

            // This local copy is the reference for the staleness check after the service call.
            var wf = SelectedHubWorkflow;
            if (wf == null)
            {
                OnPropertyChanged(nameof(CanDownloadDocx));
                return;
            }

            IsLoading = true;
            ErrorMessage = null;

            try
            {
                // Use the HubService API
                IReadOnlyList<HubDocumentInfo> docs = await _hubService.GetDocumentInfosForWorkflowAsync(wf.Id);
                // A newer workflow was selected meanwhile; its own load fills the list.
                if (wf != SelectedHubWorkflow) return;

                if (docs == null || docs.Count == 0)
                {
                    // The placeholder becomes the selected entry. UpdateSelectedDocument maps it
                    // to no document, and CanDownloadDocx rejects it.
                    VeltavexVersions.Add(EMPTY_LABEL);
                    SelectedVeltavexVersion = EMPTY_LABEL;
                }
                else
                {
                    foreach (var d in docs)
                    {
                        // Versions that are blank are dropped from both the list and the map.
                        if (string.IsNullOrWhiteSpace(d.Version)) continue;

                        // - Add version to combo
                        // - Map version -> doc for download
                        _versionToDoc[d.Version] = d;
                        // Duplicates are not filtered. Two documents with version "1.2" add "1.2"
                        // twice to the list, while the map keeps only the later document. Because
                        // the map ignores case, "v1" and "V1" also share one entry.
                        VeltavexVersions.Add(d.Version);
                    }

                    // If every version was blank, the placeholder keeps the list from being empty.
                    if (VeltavexVersions.Count == 0) VeltavexVersions.Add(EMPTY_LABEL);
                    // The first version in service order is preselected; no sorting is done here.
                    SelectedVeltavexVersion = VeltavexVersions[0];
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Failed to load versions: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(CanDownloadDocx));
            }
        }
        /// <summary>
        /// Filename w/o extension (e.g., "StandardVELTAVEXDocument_1.2") for date cards.
        /// </summary>
        public string SelectedFileName
        {
            get
            {
                // Derived from the document's stored name. For example,
                // "StandardVELTAVEXDocument_1.2.docx" gives "StandardVELTAVEXDocument_1.2"; a
                // blank name gives null.
                var nameWithExt = SelectedDocumentInfo?.Name;
                if (string.IsNullOrWhiteSpace(nameWithExt)) return null;
                return Path.GetFileNameWithoutExtension(nameWithExt);
            }
        }

        // ----- Download -----
        private async Task DownloadSelectedDocxAsync()
        {
            // This guard runs again inside the command, because the selection may have changed
            // since CanExecute was last evaluated.
            if (!CanDownloadDocx || SelectedHubWorkflow == null || SelectedVeltavexVersion == null)
            {
                MessageBox.Show("Please select a valid version to download.", "Download", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The workflow id and version are copied before any dialog or await, so later
            // selection changes cannot alter this download.
            int wfId = SelectedHubWorkflow.Id;
            string version = SelectedVeltavexVersion;

            // Resolve the Version -> File/Doc name mapping.
            if (!_versionToDoc.TryGetValue(version, out var doc) || doc == null || string.IsNullOrWhiteSpace(doc.Name))
            {
                MessageBox.Show("Could not determine file name for the selected version.", "Download", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the suggested local file name is cleaned; the service call below still receives
            // doc.Name unchanged.
            string suggestedBaseName = MakeSafe(doc.Name);  // use the original S3 filename
            var dlg = new SaveFileDialog
            {
                Title = "Save VELTAVEX .docx",
                Filter = "Word document (*.docx)|*.docx",
                FileName = suggestedBaseName,
                DefaultExt = ".docx",
                AddExtension = true,
                OverwritePrompt = true,
                ValidateNames = true
            };

            // ShowDialog returns a nullable bool; cancelling or closing the dialog yields false
            // and ends the method quietly.
            var ok = dlg.ShowDialog();
            if (ok != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

            try
            {
                // The wait cursor is global, and the finally block restores the default cursor on
                // success, failure or exception.
                Mouse.OverrideCursor = Cursors.Wait;
                // The dialog's full path is the local target, while doc.Name identifies the stored
                // document.
                bool success = await _hubService.DownloadWorkflowDocumentAsync(wfId, version, doc.Name, dlg.FileName);


                if (!success)
                {
                    MessageBox.Show("Download failed. The document may not exist in storage.", "Download", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show("Download completed.", "Download", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download failed: " + ex.Message, "Download", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Reads the backing field because it runs inside the SelectedVeltavexVersion setter. A
        /// null version, the placeholder or an unmapped string all give a null document.
        /// </summary>
        private void UpdateSelectedDocument()
        {
            HubDocumentInfo info = null;

            if (_selectedVeltavexVersion != null &&
                !string.Equals(_selectedVeltavexVersion, EMPTY_LABEL, StringComparison.OrdinalIgnoreCase))
            {
                _versionToDoc.TryGetValue(_selectedVeltavexVersion, out info);
            }

            SelectedDocumentInfo = info;

 

            // The SelectedDocumentInfo setter does not raise SelectedFileName, so this is where
            // that binding refreshes; the remaining calls repeat what the setter already raised.
            OnPropertyChanged(nameof(SelectedFileName));
            OnPropertyChanged(nameof(SelectedDocumentAuthor));
            OnPropertyChanged(nameof(HasSelectedDocument));

            OnPropertyChanged(nameof(SelectedPublishStatus));
            OnPropertyChanged(nameof(IsSelectedDocumentPublished));
            OnPropertyChanged(nameof(SelectedPublishedBy));
            OnPropertyChanged(nameof(SelectedPublishedDate));
        }

        // ----- Helpers -----

        private static bool IsArrayVsObjectDeserializationError(Exception ex)
        {
            // Flatten exception messages to detect a type mismatch on the last JSON segment
            string all = ex.Message;
            // Joins the message chain with " | ". An outer "A" wrapping "B" gives "A | B", so
            // phrases from any depth can be matched.
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                all += " | " + inner.Message;

            // True only when both phrases appear somewhere in the joined text, in either order and
            // ignoring case.
            return all?.IndexOf("Cannot deserialize the current JSON object", StringComparison.OrdinalIgnoreCase) >= 0
                && all.IndexOf("because the type requires a JSON array", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string MakeSafe(string s)
        {
            // Blank or null input becomes an empty string, so the save dialog opens without a
            // suggested name.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Each character that is invalid in a file name is removed, not replaced. On Windows,
            // "a:b?.docx" becomes "ab.docx".
            foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch.ToString(), string.Empty);
            foreach (var ch in Path.GetInvalidPathChars()) s = s.Replace(ch.ToString(), string.Empty);
            return s;
        }

        private void ClearAll()
        {
            Clients.Clear();
            HubWorkflows.Clear();
            VeltavexVersions.Clear();
            _versionToDoc.Clear();
            // Resetting SelectedClient can run the workflow load's null branch and set its prompt;
            // StatusMessage is cleared afterwards so that prompt does not remain.
            SelectedClient = null;
            SelectedHubWorkflow = null;
            SelectedVeltavexVersion = null;
            SelectedDocumentInfo = null;
            ErrorMessage = null;
            StatusMessage = null;
            OnPropertyChanged(nameof(CanDownloadDocx));
            OnPropertyChanged(nameof(HasSelectedDocument));
        }

        /// <summary>
        /// Called with no argument from a property, CallerMemberName supplies that property's name;
        /// every call in this class passes a name explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

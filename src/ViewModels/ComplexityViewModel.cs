/*
 * Drives a WPF screen that lets the user pick a .docx file, checks it by parsing it in the
 * background, turns the parsed data into an HPACapture workflow to show complexity metrics, and
 * publishes that workflow to the hub under a chosen client and hub workflow. SelectFile resets
 * state and calls ValidateFileAsync, which sets ValidationOk. CalculateAsync parses again, builds
 * the workflow on the dispatcher and fills Result through PopulateResultMetrics.
 * OpenPublishDialogAsync loads clients; each client selection triggers
 * LoadWorkflowsForSelectedClient, and PublishToHubAsync parses and builds once more, takes the
 * hub's next version and calls PublishWorkflowAsync. SelectedFilePath, ValidationOk, IsBusy and
 * the two selections feed CanCalculate and CanPublishToHub, so their setters re-raise those names
 * and ask WPF to re-query command state.
 */
using Microsoft.Win32;
using TorleVex.Models;
using TorleVex.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TorleVex.ViewModels
{
    /// <summary>
    /// Bound to a view through INotifyPropertyChanged; each setter raises PropertyChanged with an
    /// explicit property name, plus the names of the computed properties that read it.
    /// </summary>
    public class ComplexityViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created fresh at the start of each CalculateAsync run and disposed and set to null in
        /// its finally, so Cancel only has an effect while a calculation is running.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Assigned once in the constructor and used for every hub call: clients, workflows per
        /// client, next version and publish.
        /// </summary>
        private readonly HubService _hubService;
        private string? _selectedFilePath;
        private string? _validationMessage;
        private bool _isBusy;
        private string? _errorMessage;
        private string? _invalidFileErrorMessage;

        public event PropertyChangedEventHandler? PropertyChanged;
        public string SelectedFilePath
        {
            get => _selectedFilePath;
            set
            {
                // The case-insensitive comparison means picking the same path again with different
                // casing raises nothing. InvalidateRequerySuggested makes WPF re-evaluate
                // CanExecute, which PublishToHubCommand and CancelCommand depend on.
                if (string.Equals(_selectedFilePath, value, StringComparison.OrdinalIgnoreCase)) return;
                _selectedFilePath = value;
                OnPropertyChanged(nameof(SelectedFilePath));
                OnPropertyChanged(nameof(CanCalculate));
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Cleared on each new selection and at the start of ValidateFileAsync; only SelectFile
        /// gives it a text, for a non-.docx path.
        /// </summary>
        public string? ValidationMessage
        {
            get => _validationMessage;
            set { _validationMessage = value; OnPropertyChanged(nameof(ValidationMessage)); }
        }

        /// <summary>
        /// Set false on every new selection and at the start of ValidateFileAsync, and true only
        /// after a successful validation or calculation; it is the first gate of CanCalculate.
        /// </summary>
        public bool ValidationOk
        {
            get => _validationOk;
            set
            {
                // Unlike SelectedFilePath there is no equality check, so every assignment
                // re-raises all three names even when the value is unchanged.
                _validationOk = value;
                OnPropertyChanged(nameof(ValidationOk));
                OnPropertyChanged(nameof(CanCalculate));
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool IsBusy
        {
            get => _isBusy;
            // True only for the duration of CalculateAsync; CancelCommand's CanExecute reads it,
            // which is why this setter also triggers a requery.
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(CanCalculate)); OnPropertyChanged(nameof(CanPublishToHub)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Example: "C:\docs\Plan.DOCX" with ValidationOk true gives true, because the extension
        /// test ignores case; a path ending in ".doc" gives false. OpenPublishDialogAsync and
        /// CanPublishToHub both read it.
        /// </summary>
        public bool CanCalculate => ValidationOk && !string.IsNullOrEmpty(SelectedFilePath) && SelectedFilePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);
        // Expose commands
        public ICommand SelectFileCommand { get; private set; }
        public ICommand CalculateCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand SyncToHubCommand { get; private set; }
        public ICommand PublishToHubCommand { get; private set; }
        public ICommand ClosePublishDialogCommand { get; private set; }

        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }

        public string? InvalidFileErrorMessage
        {
            get => _invalidFileErrorMessage;
            // Equals handles null on either side, so clearing an already-null message raises no
            // notification.
            set { if (!Equals(_invalidFileErrorMessage, value)) { _invalidFileErrorMessage = value; OnPropertyChanged(nameof(InvalidFileErrorMessage)); } }
        }

        /// <summary>
        /// CalculateAsync replaces the whole object at the start of each run, so the view gets a
        /// fresh result; PopulateResultMetrics then fills its Metrics.
        /// </summary>
        public ComplexityResult Result
        {
            get => _result;
            set { _result = value; OnPropertyChanged(nameof(Result)); }
        }

        // Publish dialog UI state & data
        private bool _isPublishDialogOpen;
        /// <summary>
        /// Set true by OpenPublishDialogAsync after clients are loaded, and false by
        /// ClosePublishDialog or by a publish that reaches the result message.
        /// </summary>
        public bool IsPublishDialogOpen
        {
            get => _isPublishDialogOpen;
            set { _isPublishDialogOpen = value; OnPropertyChanged(nameof(IsPublishDialogOpen)); }
        }

        /// <summary>
        /// Both collections are get-only and refilled in place, so bindings keep the same instances
        /// across dialog openings.
        /// </summary>
        public ObservableCollection<HubClientInfo> Clients { get; } = new();
        public ObservableCollection<HubWorkflowInfo> HubWorkflows { get; } = new();

        private HubClientInfo? _selectedClient;
        public HubClientInfo? SelectedClient
        {
            get => _selectedClient;
            set
            {
                // Reassigning the same instance does nothing. A new client starts
                // LoadWorkflowsForSelectedClient, which is async void and returns at its first
                // await, so CanPublishToHub is raised here before that client's workflows arrive;
                // the previously selected hub workflow stays set until the load assigns a new one.
                if (ReferenceEquals(_selectedClient, value)) return;
                _selectedClient = value;
                OnPropertyChanged(nameof(SelectedClient));
                LoadWorkflowsForSelectedClient();
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private HubWorkflowInfo? _selectedHubWorkflow;
        public HubWorkflowInfo? SelectedHubWorkflow
        {
            get => _selectedHubWorkflow;
            set
            {
                // Reference comparison as for SelectedClient; LoadWorkflowsForSelectedClient sets
                // this to the first loaded workflow or null.
                if (ReferenceEquals(_selectedHubWorkflow, value)) return;
                _selectedHubWorkflow = value;
                OnPropertyChanged(nameof(SelectedHubWorkflow));
                OnPropertyChanged(nameof(CanPublishToHub));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // Comment field
        private string? _publishComments;
        /// <summary>
        /// Reset to an empty string each time the dialog opens; PublishToHubAsync trims it and
        /// passes null as an empty string.
        /// </summary>
        public string? PublishComments
        {
            get => _publishComments;
            set { _publishComments = value; OnPropertyChanged(nameof(PublishComments)); }
        }

        /// <summary>
        /// Also the CanExecute of PublishToHubCommand. Example: a validated .docx and a chosen
        /// client whose workflow list came back empty leaves SelectedHubWorkflow null, so this is
        /// false and Publish stays disabled.
        /// </summary>
        public bool CanPublishToHub =>
            CanCalculate &&
            SelectedClient != null &&
            SelectedHubWorkflow != null &&
            !string.IsNullOrWhiteSpace(SelectedFilePath) &&
            SelectedFilePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);

        // Backing fields
        private bool _validationOk = false;
        /// <summary>
        /// Starts non-null so Result.Metrics can be cleared by SelectFile before any calculation
        /// has run.
        /// </summary>
        private ComplexityResult _result = new();

        /// <summary>
        /// Rebuilds Result.Metrics in a fixed order: file name, index, tier, loaded complexity,
        /// then the counts. Each metric sits in its own try so a throwing getter yields "n/a" for
        /// the first three or "0" for counts, and the rest are still added. Traced with a null
        /// workflow: OverallScore and the three score metrics become "", steps falls through null
        /// ?? to "0", and each count becomes "0".
        /// </summary>
        private void PopulateResultMetrics(HPACapture.Library.Workflow workflow, string fileName)
        {
            // Header file name
            Result.Metrics.Clear();
            // Outside any try, so an exception from ComplexityIndex here leaves Metrics empty and
            // propagates to CalculateAsync's general catch.
            Result.OverallScore = workflow != null ? workflow.ComplexityIndex.ToString() : "";

            // Overall complexity tokens from the parsed workflow
            Result.Metrics.Add(new ComplexityMetric { Name = "File", Value = fileName ?? "" });

            try { Result.Metrics.Add(new ComplexityMetric { Name = "Overall complexity index", Value = workflow != null ? workflow.ComplexityIndex.ToString() : "" }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Overall complexity index", Value = "n/a" }); }

            try { Result.Metrics.Add(new ComplexityMetric { Name = "Complexity tier", Value = workflow != null ? workflow.ComplexityTier.ToString() : "" }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Complexity tier", Value = "n/a" }); }

            try { Result.Metrics.Add(new ComplexityMetric { Name = "Loaded complexity (from file)", Value = workflow != null ? workflow._LoadedComplexity.ToString() : "" }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Loaded complexity (from file)", Value = "n/a" }); }

            // Summary counts
            try { Result.Metrics.Add(new ComplexityMetric { Name = "Number of steps", Value = (workflow != null ? workflow.NumberOfSteps.ToString() : null) ?? "0" }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Number of steps", Value = "0" }); }
            // The null-conditional chain turns a missing collection into a count of 0 instead of
            // an exception; the same holds for Appendices and Attachments below.
            try { Result.Metrics.Add(new ComplexityMetric { Name = "Functions", Value = (workflow?.Functions?.Count ?? 0).ToString() }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Functions", Value = "0" }); }
            try { Result.Metrics.Add(new ComplexityMetric { Name = "Appendices", Value = (workflow?.Appendices?.Count ?? 0).ToString() }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Appendices", Value = "0" }); }
            try { Result.Metrics.Add(new ComplexityMetric { Name = "Attachments", Value = (workflow?.Attachments?.Count ?? 0).ToString() }); }
            catch { Result.Metrics.Add(new ComplexityMetric { Name = "Attachments", Value = "0" }); }
        }

        /// <summary>
        /// Uses the shared AppServices.Hub when present, otherwise a HubService built with default
        /// options and the shared user context. Any exception in this block is caught and
        /// discarded, so construction always completes.
        /// </summary>
        public ComplexityViewModel()
        {
            try
            {
                // Reuse HubService instance from AppServices (centralized)
                _hubService = AppServices.Hub ?? new HubService(new HubApiOptions(), new HubStorageOptions(), AppServices.UserContext);

                SelectFileCommand = new RelayCommand(_ => SelectFile());
                CalculateCommand = new AsyncRelayCommand(_ => CalculateAsync());
                // Enabled only while IsBusy is true; the requery raised by the IsBusy setter keeps
                // the button state current.
                CancelCommand = new RelayCommand(_ => Cancel(), _ => IsBusy);
                // Open dialog
                SyncToHubCommand = new AsyncRelayCommand(_ => OpenPublishDialogAsync());
                // Guarded by CanPublishToHub; PublishToHubAsync checks it again because the method
                // does not rely on the command's guard.
                PublishToHubCommand = new AsyncRelayCommand(_ => PublishToHubAsync(), _ => CanPublishToHub);
                ClosePublishDialogCommand = new RelayCommand(_ => ClosePublishDialog());
            }
            catch
            {
                // don't throw from constructor
            }
        }
        /// <summary>
        /// Returns without touching state if the picker is cancelled or yields an empty name.
        /// Otherwise results and messages are cleared and ValidationOk set false before the path
        /// changes, so CanCalculate stays false until validation finishes.
        /// </summary>
        public async void SelectFile()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select VELTAVEX .docx file",
                Filter = "Word VELTAVEX (*.docx)|*.docx",
                Multiselect = false
            };

            var chosen = dlg.ShowDialog();
            // ShowDialog returns bool?, and only an explicit true counts as a selection.
            if (chosen != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

            // reset prior state quickly
            Result.Metrics.Clear();
            ErrorMessage = null;
            InvalidFileErrorMessage = null;
            ValidationMessage = null;
            ValidationOk = false;

            SelectedFilePath = dlg.FileName;

            // Quick extension check without heavy awaits
            if (!SelectedFilePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                // The filter lists only *.docx, but a typed file name can bypass it, so the
                // extension is checked here as well.
                InvalidFileErrorMessage = "Please select a .docx file.";
                ValidationMessage = "Select a .docx file.";
                ValidationOk = false;
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // Perform validation but with a timeout and bail out quickly on failure
            await ValidateFileAsync(SelectedFilePath);

            // Validation changes ValidationOk without a command involved, so command state is
            // re-queried once it completes.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Only affects CalculateAsync's parse wait; validation uses its own timeout source and
        /// publishing takes no token.
        /// </summary>
        public void Cancel()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Resets all flags and messages first, so a failed call always leaves ValidationOk false.
        /// An empty path or a non-.docx path sets a message and returns without parsing. A document
        /// counts as valid when the parser returns at least one step or one function; for example 0
        /// steps and 2 functions passes.
        /// </summary>
        public async Task ValidateFileAsync(string path)
        {
            ValidationOk = false;
            ValidationMessage = null;
            ErrorMessage = null;
            InvalidFileErrorMessage = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                InvalidFileErrorMessage = "No file selected.";
                return;
            }

            if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                InvalidFileErrorMessage = "Please select a .docx file.";
                return;
            }

            // Run parsing on background thread but with a timeout so UI never hangs
            try
            {
                // The 20-second source does two things: passing its token to Task.Run only
                // prevents a start that is already cancelled, while WaitAsync stops the wait after
                // 20 seconds with OperationCanceledException, reported as "Validation timed out".
                // The background parse itself is not interrupted.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var looksValid = await Task.Run(() =>
                {
                    try
                    {
                        // Any parser exception is swallowed inside the task and becomes false, so
                        // it is reported as an invalid file, not as "Failed to read document."
                        var res = HPACapture.Library.WorkflowParser.ParseWordToDtos(path);
                        // simple presence checks
                        var hasSteps = res?.Steps != null && res.Steps.Count > 0;
                        var hasFunctions = res?.Functions != null && res.Functions.Count > 0;
                        return hasSteps || hasFunctions;
                    }
                    catch
                    {
                        return false;
                    }
                }, cts.Token).WaitAsync(cts.Token).ConfigureAwait(false);

                if (looksValid)
                {
                    ValidationOk = true;
                    InvalidFileErrorMessage = null;
                }
                else
                {
                    // Keep message concise for the UI
                    InvalidFileErrorMessage = "Invalid VELTAVEX file selected.";
                    ValidationOk = false;
                }
            }
            catch (OperationCanceledException)
            {
                InvalidFileErrorMessage = "Validation timed out";
            }
            catch
            {
                InvalidFileErrorMessage = "Failed to read document.";
            }
        }

        /// <summary>
        /// Refuses to open unless CanCalculate holds. Clearing the lists and setting SelectedClient
        /// to null runs the workflow loader, which empties HubWorkflows. If the hub returns no
        /// clients, or the call throws, a message is shown and the dialog stays closed.
        /// </summary>
        private async Task OpenPublishDialogAsync()
        {
            if (!CanCalculate)
            {
                MessageBox.Show("Please select a valid .docx VELTAVEX and calculate first.", "Publish", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // load clients
            Clients.Clear();
            HubWorkflows.Clear();
            SelectedClient = null;
            SelectedHubWorkflow = null;

            try
            {
                var clients = await _hubService.GetAuthorizedClientsAsync();
                if (clients == null || clients.Count == 0)
                {
                    MessageBox.Show("No HUB clients are available for your account.", "HUB Access", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                foreach (var c in clients) Clients.Add(c);
                // Selecting the first client starts its workflow load without awaiting it, so the
                // dialog can open before the workflow list is filled.
                SelectedClient = Clients.Count > 0 ? Clients[0] : null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to retrieve clients from HUB: " + ex.Message, "HUB Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Comments start empty on each opening, so text from a previous publish is not carried
            // over.
            PublishComments = string.Empty;
            IsPublishDialogOpen = true;
        }

        private void ClosePublishDialog()
        {
            IsPublishDialogOpen = false;
        }

        /// <summary>
        /// The client is captured before the await; if the selection changed while the request ran,
        /// the stale result is dropped. Example: the user picks A then B, and A's response arriving
        /// after B is selected returns early without touching the list. On failure the list stays
        /// empty because it was cleared at the start.
        /// </summary>
        private async void LoadWorkflowsForSelectedClient()
        {
            HubWorkflows.Clear();
            var client = SelectedClient;
            if (client == null) { SelectedHubWorkflow = null; return; }

            try
            {
                var workflows = await _hubService.GetWorkflowsForClientAsync(client.Id);
                // A newer client was selected meanwhile; its own load fills the list.
                if (!ReferenceEquals(client, SelectedClient)) return;
                foreach (var wf in workflows) HubWorkflows.Add(wf);
                SelectedHubWorkflow = HubWorkflows.Count > 0 ? HubWorkflows[0] : null;
            }
            catch
            {
                SelectedHubWorkflow = null;
            }
        }

        // Publish: parse the selected file, build the capture workflow and hand it to the HUB
        private async Task PublishToHubAsync()
        {
            // Re-checked here because the command guard is evaluated earlier than the actual run.
            if (!CanPublishToHub)
            {
                MessageBox.Show("Please select a client and workflow, and ensure a valid .docx is selected.", "Publish", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Capture UI-bound selections up front
            var client = SelectedClient!;
            // Selections and path are read once, before any await, so changes made in the dialog
            // during the upload do not alter the target client, workflow or file.
            var hubWorkflow = SelectedHubWorkflow!;
            var selectedFile = SelectedFilePath;

            // Pre-check: file must exist
            if (!File.Exists(selectedFile))
            {
                // CanPublishToHub checks only the path text, so existence on disk is checked
                // separately here.
                MessageBox.Show("Select a valid local .docx VELTAVEX file to publish.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reset in the finally, so every exit path below, including early returns inside the
            // try, restores the cursor.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Parse DOCX → DTO on a background thread
                var parseResult = await Task.Run(() =>
                {
                    try
                    {
                        // Parser failures are wrapped in InvalidOperationException, whose message
                        // the matching catch shows as is; other exceptions get a "Publish failed:
                        // " prefix.
                        return HPACapture.Library.WorkflowParser.ParseWordToDtos(selectedFile);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Failed to parse VELTAVEX document: " + ex.Message, ex);
                    }
                });

                // Build Capture Workflow on UI dispatcher
                HPACapture.Library.Workflow? captureWorkflow = null;
                // The workflow is built on the UI thread; captureWorkflow is assigned inside the
                // lambda and read after the await completes.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    captureWorkflow = new HPACapture.Library.Workflow();
                    // name the workflow after the selected file
                    captureWorkflow.Name = Path.GetFileName(selectedFile) ?? captureWorkflow.Name;
                    captureWorkflow.Volume = parseResult.Volume ?? captureWorkflow.Volume;
                    // copy version if present
                    if (parseResult.Version != null)
                    {
                        // set the backing field via reflection and raise the change notification
                        var vf = typeof(HPACapture.Library.Workflow).GetField("_Version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        // Writes the non-public _Version field and then invokes the non-public
                        // OnPropertyChanged with "Version"; if either member is not found, the
                        // null-conditional calls make the step a silent no-op.
                        vf?.SetValue(captureWorkflow, parseResult.Version);
                        var onProp = typeof(HPACapture.Library.Workflow).GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        onProp?.Invoke(captureWorkflow, new object[] { "Version" });
                    }

                    // steps
                    foreach (var s in parseResult.Steps)
                    {
                        // Top-level steps are parsed into the workflow itself; each function below
                        // is created for this workflow, gets its own steps and is then added to
                        // Functions.
                        HPACapture.Library.Workflow.ParseWorkflowStep(s.Key, s.Content, s.ReviewText, s.ReviewColor, captureWorkflow);
                    }

                    // functions
                    foreach (var kvp in parseResult.Functions)
                    {
                        var func = HPACapture.Library.Function.Create(captureWorkflow);
                        func.Name = kvp.Key;
                        foreach (var s in kvp.Value)
                        {
                            HPACapture.Library.Workflow.ParseWorkflowStep(s.Key, s.Content, s.ReviewText, s.ReviewColor, func);
                        }
                        captureWorkflow.Functions.Add(func);
                    }
                });

                // Validate parsed content
                if (captureWorkflow == null || captureWorkflow.NumberOfSteps <= 0)
                {
                    // Aborts without contacting the hub when the built workflow has no steps; the
                    // dialog stays open.
                    MessageBox.Show("The selected document does not look like a valid VELTAVEX. Publish aborted.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Set capture workflow HubId from selection
                captureWorkflow.HubId = hubWorkflow.Id;

                // ===== AUTO-INCREMENT VERSION LOGIC =====
                // Get the next version from the HUB for this workflow and apply it to the captureWorkflow.
                var nextVersion = await _hubService.GetNextVersionAsync(hubWorkflow.Id);
                // set via private _Version field same as we do elsewhere to trigger OnPropertyChanged
                var versionField = typeof(HPACapture.Library.Workflow).GetField("_Version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Overwrites any version copied from the document, so the published version is
                // always the one the hub returns, set through the same reflection path.
                versionField?.SetValue(captureWorkflow, nextVersion);

                var onPropMethod = typeof(HPACapture.Library.Workflow).GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                onPropMethod?.Invoke(captureWorkflow, new object[] { "Version" });
                // ========================================

                // Hand the workflow to the hub service for publishing
                var includeVersions = false;
                var userId = -1;
                // Comments are trimmed, and null becomes an empty string; userId and
                // includeVersions are passed with the fixed values above.
                var publishOk = await _hubService.PublishWorkflowAsync(captureWorkflow!, PublishComments?.Trim() ?? string.Empty, userId, includeVersions, selectedFile);

                // A false result is still reported as informational, and the dialog closes in both
                // outcomes.
                if (!publishOk)
                {
                    MessageBox.Show(
                        $"Publish completed, but HUB metadata insertion may not have created a new record (it may already exist).\n" +
                        $"Client: {client.Name}\nWorkflow: {hubWorkflow.Name}\nVersion: {captureWorkflow!.Version}",
                        "Publish result",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                       $"Publish succeeded.\nClient: {client.Name}\nWorkflow: {hubWorkflow.Name}\nVersion: {captureWorkflow!.Version}",
                       "Publish succeeded",
                       MessageBoxButton.OK,
                       MessageBoxImage.Information);
                }

                // close dialog after publish
                IsPublishDialogOpen = false;
                return;
            }
            catch (InvalidOperationException ioe)
            {
                // Failures keep the dialog open, because only the success path sets
                // IsPublishDialogOpen to false.
                MessageBox.Show(ioe.Message, "Publish failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Publish failed: " + ex.Message, "Publish failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // CalculateAsync: parse and build only (no upload).
        public async Task CalculateAsync()
        {
            // IsBusy is raised first so CancelCommand becomes usable immediately; a new Result and
            // a new cancellation source are created for each run.
            IsBusy = true;
            ErrorMessage = null;
            InvalidFileErrorMessage = null;
            Result = new ComplexityResult();
            _cts = new CancellationTokenSource();

            try
            {
                // Set inside the try so the finally resets it even if the parse fails at once.
                Mouse.OverrideCursor = Cursors.Wait;

                // The path is captured here, so a file picked during the calculation does not
                // change what is parsed and named in the results.
                var selectedFile = SelectedFilePath;
                // parse off UI thread
                var parseResult = await Task.Run(() =>
                {
                    try
                    {
                        // Here the wrapped InvalidOperationException falls into the general catch,
                        // which shows its message in ErrorMessage.
                        return HPACapture.Library.WorkflowParser.ParseWordToDtos(selectedFile);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Failed to parse VELTAVEX document: " + ex.Message, ex);
                    }
                }, _cts.Token).WaitAsync(_cts.Token);
                // A cancel during the parse ends the wait here, before the workflow is built.

                // build capture workflow (UI dispatcher)
                HPACapture.Library.Workflow? captureWorkflow = null;
                // _cts is observed only by the parse wait above; a cancel issued after the parse
                // finishes does not stop building the workflow or filling the metrics.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    captureWorkflow = new HPACapture.Library.Workflow();
                    // Falls back to the workflow's default Name when the document has no Title;
                    // Volume follows the same rule.
                    captureWorkflow.Name = parseResult.Title ?? captureWorkflow.Name;
                    captureWorkflow.Volume = parseResult.Volume ?? captureWorkflow.Volume;

                    // version
                    if (parseResult.Version != null)
                    {
                        // set the backing field and raise the change notification
                        var vf = typeof(HPACapture.Library.Workflow).GetField("_Version", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        vf?.SetValue(captureWorkflow, parseResult.Version);
                        var onProp = typeof(HPACapture.Library.Workflow).GetMethod("OnPropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        onProp?.Invoke(captureWorkflow, new object[] { "Version" });
                    }

                    // steps
                    foreach (var s in parseResult.Steps)
                    {
                        HPACapture.Library.Workflow.ParseWorkflowStep(s.Key, s.Content, s.ReviewText, s.ReviewColor, captureWorkflow);
                    }

                    foreach (var kvp in parseResult.Functions)
                    {
                        var func = HPACapture.Library.Function.Create(captureWorkflow);
                        func.Name = kvp.Key;
                        foreach (var s in kvp.Value)
                        {
                            HPACapture.Library.Workflow.ParseWorkflowStep(s.Key, s.Content, s.ReviewText, s.ReviewColor, func);
                        }
                        captureWorkflow.Functions.Add(func);
                    }
                });

                if (captureWorkflow == null)
                {
                    // Reported through InvalidFileErrorMessage only; ValidationOk keeps whatever
                    // value it had before the run.
                    InvalidFileErrorMessage = "Invalid VELTAVEX file selected.";
                    return;
                }

                // Sanity checks (quick, on UI thread)
                if (!(captureWorkflow.NumberOfSteps > 0 && captureWorkflow.WorkflowSteps != null) || captureWorkflow.WorkflowSteps.Count == 0)
                {
                    // Reached when NumberOfSteps is 0 or less, WorkflowSteps is null, or
                    // WorkflowSteps is empty; for example NumberOfSteps 3 with an empty
                    // WorkflowSteps list still fails.
                    InvalidFileErrorMessage = "The document has no workflow steps.";
                    return;
                }

                // A successful calculation sets ValidationOk itself, so a file whose earlier
                // validation timed out becomes calculable and publishable once this succeeds.
                ValidationOk = true;
                InvalidFileErrorMessage = null;

                // Build textual summary
                var sb = new StringBuilder();
                sb.AppendLine($"File: {Path.GetFileName(selectedFile)}");
                sb.AppendLine();

                sb.AppendLine($"Overall complexity index: {captureWorkflow.ComplexityIndex}");
                try
                { sb.AppendLine($"Complexity tier: {captureWorkflow.ComplexityTier}"); }
                catch { }
                try
                { sb.AppendLine($"Loaded complexity (from file): {captureWorkflow._LoadedComplexity}"); }
                catch { }
                sb.AppendLine($"Number of steps: {captureWorkflow.NumberOfSteps}");
                try { sb.AppendLine($"Functions: {captureWorkflow.Functions?.Count ?? 0}"); } catch { }
                try { sb.AppendLine($"Appendices: {captureWorkflow.Appendices?.Count ?? 0}"); } catch { }
                try { sb.AppendLine($"Attachments: {captureWorkflow.Attachments?.Count ?? 0}"); } catch { }

                // Remove old header metrics and rebuild dynamic metrics
                PopulateResultMetrics(captureWorkflow, Path.GetFileName(selectedFile));
            }
            catch (OperationCanceledException)
            {
                // Result remains the empty instance created at the start, and ValidationOk is left
                // unchanged.
                ErrorMessage = "Calculation cancelled.";
            }
            catch (Exception ex)
            {
                // Any other failure shows the exception text and marks the file invalid, which
                // also disables CanCalculate and CanPublishToHub.
                ErrorMessage = ex.Message;
                InvalidFileErrorMessage = "Failed to read document.";
                ValidationOk = false;
            }
            finally
            {
                IsBusy = false;
                // Disposed and then set to null, so a later Cancel call finds no source and does
                // nothing.
                _cts?.Dispose();
                _cts = null;
                Mouse.OverrideCursor = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// CallerMemberName supplies a default name, but every caller in this class passes an
        /// explicit nameof value.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/*
 * Runs an on-device chat screen: it finds HuggingFace-style model folders (config.json,
 * tokenizer.json and .safetensors files) on disk, shows them as selectable cards, downloads
 * missing ones over HTTP, loads the chosen one into Loom, and streams replies token by token.
 * Model entries live in _availableModels under generated keys, and _selectedModel holds one of
 * those keys until Load reads it. Loading sets _tokenizerLoaded and _transformerLoaded, and both
 * must be true before a message is sent. A session must also exist first, so New Chat has to be
 * pressed before sending. Every Loom call returns a JSON string with a "success" flag that each
 * caller parses before using the other fields.
 */
using System;
using Godot;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using LoomInterop;

public partial class AIChat : Control
{
    // UI References
    private Button _newChatButton;
    private Button _exportChatButton;
    private Button _loadModelButton;
    private Button _manageModelsButton;
    private Label _modelStatusLabel;
    private Button _backButton;
    /// <summary>
    /// Remembers which card button currently shows "✓ Selected", so the next selection can reset
    /// its text and colour. Rebuilding the card list frees that button while this field still
    /// points at it, which is why OnSelectModelFromCard checks IsInstanceValid before touching it.
    /// </summary>
    private Button _selectedModelButton = null; // Track currently selected button
    
    // Models panel references
    private PanelContainer _modelsPanel;
    private VBoxContainer _modelListVBox;
    
    // Chat area references
    private ScrollContainer _chatScrollContainer;
    private VBoxContainer _chatMessagesContainer;
    private LineEdit _messageInput;
    private Button _sendButton;
    
    // 3D viewport
    private SubViewportContainer _viewportContainer;
    private SubViewport _viewport;
    private Node3D _scene3D;
    private Camera3D _camera;
    
    // Chat state
    private List<ChatSession> _chatSessions = new List<ChatSession>();
    /// <summary>
    /// Stays null until New Chat is pressed. OnSendMessagePressed refuses to send without it, and
    /// export reports "No chat to export".
    /// </summary>
    private ChatSession _currentSession;
    /// <summary>
    /// Holds the reply text generated so far. It is reset to empty at the start of each
    /// GenerateResponse and read by export, which writes it as a partial assistant message while a
    /// reply is still streaming.
    /// </summary>
    private string _currentStreamingText = "";
    /// <summary>
    /// Rate of the latest generation, recomputed after each decoded token and again when the loop
    /// ends. Export adds a performance line only when it is above zero, so nothing is written
    /// before the first reply.
    /// </summary>
    private double _lastTokensPerSecond = 0;
    /// <summary>
    /// True from the start of GenerateResponse until it finishes or fails. While true, New Chat is
    /// refused, and export includes the partial reply and a streaming marker.
    /// </summary>
    private bool _isStreaming = false;
    
    // Model state
    private Dictionary<string, ModelInfo> _availableModels = new Dictionary<string, ModelInfo>();
    /// <summary>
    /// A key into _availableModels, not a display name. Keys are "user_" plus the folder name,
    /// "hf_" plus the repo with '/' replaced by '_', or "download_prompt". For example,
    /// HuggingFaceTB/SmolLM2-135M-Instruct in the cache becomes
    /// "hf_HuggingFaceTB_SmolLM2-135M-Instruct".
    /// </summary>
    private string _selectedModel = null;
    /// <summary>
    /// This flag and the tokenizer flag below are set from inside the background tasks in LoadModel
    /// and are both reset when any load step fails. Sending requires both to be true.
    /// </summary>
    private bool _transformerLoaded = false;
    private bool _tokenizerLoaded = false;
    /// <summary>
    /// Set to the model's LocalPath only after Loom reports that the transformer loaded
    /// successfully.
    /// </summary>
    private string _loadedModelPath = null;
    
    // Storage paths
    private const string CHATS_DIR = "user://chats/";
    
    /// <summary>
    /// Order matters. SetupUI assigns _modelListVBox and _modelStatusLabel before InitializeModels
    /// uses them. If the scan ran first, RefreshModelListUI would return early on the null
    /// container and no cards would appear.
    /// </summary>
    public override void _Ready()
    {
        SetupUI();
        InitializeModels();
        LoadChatHistory();
    }
    
    private void SetupUI()
    {
        // Get UI nodes from new layout
        _backButton = GetNode<Button>("TopBar/MarginContainer/HBox/BackButton");
        _newChatButton = GetNode<Button>("TopBar/MarginContainer/HBox/NewChatButton");
        _manageModelsButton = GetNode<Button>("TopBar/MarginContainer/HBox/ModelsButton");
        _modelStatusLabel = GetNode<Label>("TopBar/MarginContainer/HBox/StatusLabel");
        
        var historyScroll = GetNode<ScrollContainer>("MainContainer/LeftSidebar/MarginContainer/VBox/HistoryScroll");
        var historyList = GetNode<VBoxContainer>("MainContainer/LeftSidebar/MarginContainer/VBox/HistoryScroll/HistoryList");
        _exportChatButton = GetNode<Button>("MainContainer/LeftSidebar/MarginContainer/VBox/ExportButton");
        
        _chatScrollContainer = GetNode<ScrollContainer>("MainContainer/ChatArea/MarginContainer/VBox/ChatScroll");
        _chatMessagesContainer = GetNode<VBoxContainer>("MainContainer/ChatArea/MarginContainer/VBox/ChatScroll/ChatMessages");
        _messageInput = GetNode<LineEdit>("MainContainer/ChatArea/MarginContainer/VBox/InputPanel/MarginContainer/HBox/MessageInput");
        _sendButton = GetNode<Button>("MainContainer/ChatArea/MarginContainer/VBox/InputPanel/MarginContainer/HBox/SendButton");
        
        // Models panel
        var modelsPanel = GetNode<PanelContainer>("ModelsPanel");
        // The close handler captures the local modelsPanel, not the _modelsPanel field, so it
        // hides this panel even if the field is later reassigned.
        var closeModelsButton = GetNode<Button>("ModelsPanel/MarginContainer/VBox/Header/CloseButton");
        var modelListScroll = GetNode<ScrollContainer>("ModelsPanel/MarginContainer/VBox/ModelsScroll");
        var modelListVBox = GetNode<VBoxContainer>("ModelsPanel/MarginContainer/VBox/ModelsScroll/ModelList");
        var loadButton = GetNode<Button>("ModelsPanel/MarginContainer/VBox/ActionButtons/LoadButton");
        var modelStatusLabelPanel = GetNode<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
        var refreshButton = GetNode<Button>("ModelsPanel/MarginContainer/VBox/ActionButtons/RefreshButton");
        
        refreshButton.Pressed += OnRefreshModelsPressed;
        
        // Store references
        _loadModelButton = loadButton;
        _modelsPanel = modelsPanel;
        _modelListVBox = modelListVBox;
        
        // Connect signals
        _backButton.Pressed += OnBackPressed;
        _newChatButton.Pressed += OnNewChatPressed;
        _exportChatButton.Pressed += OnExportChatPressed;
        _manageModelsButton.Pressed += OnManageModelsPressed;
        // Closing the panel only hides it. The cards and the current selection stay as they are
        // for the next time it opens.
        closeModelsButton.Pressed += () => modelsPanel.Visible = false;
        _sendButton.Pressed += OnSendMessagePressed;
        // Pressing Enter sends only while the Send button is enabled. OnSendMessagePressed
        // disables that button for the whole reply, so Enter cannot start a second generation
        // alongside the first.
        _messageInput.TextSubmitted += (text) => { if (!_sendButton.Disabled) OnSendMessagePressed(); };
        _loadModelButton.Pressed += OnLoadModelPressed;
        
        // Setup chat directory
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(CHATS_DIR));
        
        GD.Print("[AIChat] UI setup complete with redesigned layout");
    }
    
    /// <summary>
    /// Rebuilds model entries from disk and then the cards. Existing entries are cleared first,
    /// so only models found by this scan remain.
    /// </summary>
    private void InitializeModels()
    {
        // Each call rebuilds the list from scratch. The user folder is scanned first and the
        // desktop cache second, and because their key prefixes differ, the same model present in
        // both places appears as two entries.
        GD.Print("[AIChat] Scanning for HuggingFace models...");
        _availableModels.Clear();
        
        // First, scan user://models/ for mobile-downloaded models
        ScanUserModels();
        
        // On desktop, also scan HuggingFace cache folder for pre-downloaded models
        if (OS.GetName() == "Windows" || OS.GetName() == "Linux" || OS.GetName() == "macOS" || OS.GetName() == "OSX")
        {
            ScanHuggingFaceCache();
        }
        
        // Add download prompt if no models found
        if (_availableModels.Count == 0)
        {
            // This placeholder is added only when neither scan found anything. IsDownloaded =
            // false makes its card show a Download button. It has no LocalPath, and IsUsable =
            // false stops it from ever reaching LoadModel.
            _availableModels["download_prompt"] = new ModelInfo
            {
                Name = "download_prompt",
                DisplayName = "SmolLM2-135M-Instruct (Not Downloaded)",
                HuggingFaceRepo = "HuggingFaceTB/SmolLM2-135M-Instruct",
                SizeBytes = 270_000_000,
                IsDownloaded = false,
                TokenizerType = "bpe",
                Format = "safetensors",
                IsUsable = false
            };
        }
        
        // Update UI
        RefreshModelListUI();
        
        // The count includes the placeholder, so an empty disk logs 1 model.
        GD.Print($"[AIChat] Found {_availableModels.Count} models");
    }
    
    /// <summary>
    /// The scan below runs synchronously on the main thread, so the "Scanning" text is replaced
    /// before the label is next drawn. When nothing is found, the final text reads "Found 1
    /// model(s)" because the placeholder is counted.
    /// </summary>
    private void OnRefreshModelsPressed()
    {
        GD.Print("[AIChat] Refreshing model list");
        var statusLabel = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
        if (statusLabel != null)
            statusLabel.Text = "Scanning for models...";
            
        InitializeModels();
        
        if (statusLabel != null)
            statusLabel.Text = $"Found {_availableModels.Count} model(s)";
    }
    
    /// <summary>
    /// Rebuilds the cards from _availableModels. QueueFree removes old children only at the end of
    /// the frame, so the old and new cards are both children until then.
    /// </summary>
    private void RefreshModelListUI()
    {
        // Guards against a call before SetupUI has assigned the container.
        if (_modelListVBox == null) return;
        
        // Clear existing model cards (except template Model1/Model2)
        foreach (var child in _modelListVBox.GetChildren())
        {
            // The template cards are skipped here and freed just below by name, so in the end
            // every previous child is queued for removal.
            if (child.Name == "Model1" || child.Name == "Model2")
                continue;
            child.QueueFree();
        }
        
        // Remove template cards
        var model1 = _modelListVBox.GetNodeOrNull("Model1");
        var model2 = _modelListVBox.GetNodeOrNull("Model2");
        if (model1 != null) model1.QueueFree();
        if (model2 != null) model2.QueueFree();
        
        // Add model cards dynamically
        foreach (var model in _availableModels.Values)
        {
            // Cards are appended in the dictionary's enumeration order, with user-folder entries
            // added before cache entries in InitializeModels.
            CreateModelCard(model);
        }
        
        GD.Print($"[AIChat] Model list UI updated with {_availableModels.Count} models");
    }
    
    /// <summary>
    /// Builds one card with a name, a status line and a single action button. The button's role
    /// depends on two flags: not downloaded shows Download, downloaded but unusable shows a
    /// disabled Unsupported button, and anything else shows Select.
    /// </summary>
    private void CreateModelCard(ModelInfo model)
    {
        // Create panel container for model card
        var cardPanel = new PanelContainer();
        _modelListVBox.AddChild(cardPanel);
        
        var cardMargin = new MarginContainer();
        cardMargin.AddThemeConstantOverride("margin_left", 12);
        cardMargin.AddThemeConstantOverride("margin_top", 12);
        cardMargin.AddThemeConstantOverride("margin_right", 12);
        cardMargin.AddThemeConstantOverride("margin_bottom", 12);
        cardPanel.AddChild(cardMargin);
        
        // Despite the local name, this box lays the info column and the button side by side. The
        // info column's ExpandFill pushes the button to the right edge.
        var cardVBox = new HBoxContainer();
        cardVBox.AddThemeConstantOverride("separation", 12);
        cardMargin.AddChild(cardVBox);
        
        // Model info VBox
        var infoVBox = new VBoxContainer();
        infoVBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        infoVBox.AddThemeConstantOverride("separation", 5);
        cardVBox.AddChild(infoVBox);
        
        var nameLabel = new Label
        {
            Text = model.DisplayName
        };
        nameLabel.AddThemeFontSizeOverride("font_size", 15);
        infoVBox.AddChild(nameLabel);
        
        // For the placeholder this reads "Not Downloaded • 257.49 MB • BPE", because 270,000,000
        // bytes divided by 1024 twice is 257.49 in FormatBytes. TokenizerType must be non-null
        // here, and every entry built in this file sets it.
        var detailsLabel = new Label
        {
            Text = $"{(model.IsDownloaded ? (model.IsUsable ? "Ready" : "Non-BPE") : "Not Downloaded")} • {FormatBytes(model.SizeBytes)} • {model.TokenizerType.ToUpper()}"
        };
        detailsLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.6f));
        detailsLabel.AddThemeFontSizeOverride("font_size", 12);
        infoVBox.AddChild(detailsLabel);
        
        // Action button
        var selectButton = new Button();
        selectButton.CustomMinimumSize = new Vector2(100, 40);
        selectButton.AddThemeFontSizeOverride("font_size", 14);
        
        if (!model.IsDownloaded)
        {
            selectButton.Text = "v Download";
            // The lambda captures this card's model and button. After the download, the list is
            // rebuilt and these captured controls are freed.
            selectButton.Pressed += () => OnDownloadModelFromCard(model, cardPanel, selectButton);
        }
        else if (!model.IsUsable)
        {
            selectButton.Text = "X Unsupported";
            selectButton.Disabled = true;
        }
        else
        {
            selectButton.Text = "Select";
            // Selecting only records the key. Loading happens separately, through the Load button.
            selectButton.Pressed += () => OnSelectModelFromCard(model, selectButton);
        }
        
        cardVBox.AddChild(selectButton);
    }
    
    /// <summary>
    /// Marks one card as selected and stores its key in _selectedModel. Only one button shows the
    /// selected state at a time, because the previous one is reset first.
    /// </summary>
    private void OnSelectModelFromCard(ModelInfo model, Button button)
    {
        GD.Print("[AIChat] Model selected: " + model.DisplayName);
        
        // Unselect previous model
        if (_selectedModelButton != null && GodotObject.IsInstanceValid(_selectedModelButton))
        {
            _selectedModelButton.Text = "Select";
            // Resets the previous button's text colour to white, undoing the green set below.
            _selectedModelButton.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f));
        }
        
        // Select this model
        _selectedModelButton = button;
        button.Text = "✓ Selected";
        button.AddThemeColorOverride("font_color", new Color(0.3f, 1f, 0.3f));
        _selectedModel = model.Name;
        
        // Update status
        var statusLabel = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
        if (statusLabel != null)
        {
            statusLabel.Text = "Selected: " + model.DisplayName;
        }
    }
    
    /// <summary>
    /// async void card handler. An exception rethrown by DownloadModelAsync is caught here; the
    /// list is refreshed and the failure shown.
    /// </summary>
    private async void OnDownloadModelFromCard(ModelInfo model, PanelContainer card, Button button)
    {
        GD.Print("[AIChat] Download requested: " + model.DisplayName);
        
        // Update button to show downloading
        button.Text = "Downloading...";
        // The button is disabled so a second press cannot start a parallel download of the same
        // files into the same folder.
        button.Disabled = true;
        
        var statusLabel = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
        if (statusLabel != null)
        {
            statusLabel.Text = "Downloading " + model.DisplayName + "...";
        }
        
        // Download the model
        try
        {
            // On success, DownloadModelAsync has already rescanned and rebuilt the cards, so the
            // card and button passed in here are already queued for freeing.
            await DownloadModelAsync(model.HuggingFaceRepo);
        }
        catch (Exception)
        {
            // The rebuild recreates the card from _availableModels, which replaces the disabled
            // "Downloading..." button with a fresh one.
            RefreshModelListUI();
            if (statusLabel != null)
            {
                statusLabel.Text = "Download failed";
            }
            return;
        }
        
        // After download, refresh the list
        RefreshModelListUI();
        
        if (statusLabel != null)
        {
            // The status asks the user to select the new card, because a download never loads the
            // model.
            statusLabel.Text = "Download complete! Select the model to load it.";
        }
    }
    
    /// <summary>
    /// Downloads the standard files for a "org/name" repo into a folder that the scanners will
    /// recognise, then rescans. On any failure it sets the status label, logs, and rethrows so the
    /// caller can react. Files already written before the failure stay on disk.
    /// </summary>
    private async Task DownloadModelAsync(string repoName)
    {
        GD.Print("[AIChat] Starting download of " + repoName);
        _modelStatusLabel.Text = "Downloading...";
        
        try
        {
            // Parse repo name
            var parts = repoName.Split('/');
            // Exactly one slash is accepted. "a/b/c" splits into three parts and "name" into one,
            // and both throw here, ending in the catch below.
            if (parts.Length != 2)
            {
                throw new Exception("Invalid repository name");
            }
            
            string org = parts[0];
            string modelName = parts[1];
            
            // Download to HuggingFace cache folder
            string modelDir;
            bool isDesktop = OS.GetName() == "Windows" || OS.GetName() == "Linux" || OS.GetName() == "macOS" || OS.GetName() == "OSX";
            
            if (isDesktop)
            {
                // Desktop: Use HuggingFace cache
                string userDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                string hfCacheBase = System.IO.Path.Combine(userDataPath, ".cache", "huggingface", "hub");
                // This matches the layout ScanHuggingFaceCache parses back. For
                // HuggingFaceTB/SmolLM2-135M-Instruct the folder is
                // hub/models--HuggingFaceTB--SmolLM2-135M-Instruct/snapshots/main, which reverses
                // to the same repo name.
                string modelCacheName = $"models--{org}--{modelName}";
                string snapshotsDir = System.IO.Path.Combine(hfCacheBase, modelCacheName, "snapshots");
                
                // For downloaded files, we need to create a "main" snapshot directory
                modelDir = System.IO.Path.Combine(snapshotsDir, "main");
                GD.Print("[AIChat] Downloading to HuggingFace cache: " + modelDir);
            }
            else
            {
                // Mobile: Use user:// directory
                string basePath = ProjectSettings.GlobalizePath("user://models/");
                modelDir = System.IO.Path.Combine(basePath, modelName);
                GD.Print("[AIChat] Downloading to user directory: " + modelDir);
            }
            
            System.IO.Directory.CreateDirectory(modelDir);
            
            // Download files from HuggingFace
            string baseUrl = $"https://huggingface.co/{repoName}/resolve/main/";
            
            // The value marks whether a file is required. A failed required file throws and skips
            // the files after it, while a failed tokenizer_config.json is simply left out.
            var filesToDownload = new Dictionary<string, bool>
            {
                { "config.json", true },
                { "model.safetensors", true },
                { "tokenizer.json", true },
                { "tokenizer_config.json", false }
            };
            
            int fileIndex = 0;
            foreach (var file in filesToDownload)
            {
                fileIndex++;
                string filename = file.Key;
                bool required = file.Value;
                
                string url = baseUrl + filename + "?download=true";
                string destPath = System.IO.Path.Combine(modelDir, filename);
                
                // Shows progress by file count, not bytes. For example, the weights file reads
                // "(2/4)".
                _modelStatusLabel.Text = $"Downloading {filename}... ({fileIndex}/{filesToDownload.Count})";
                GD.Print("[AIChat] Downloading: " + url);
                
                bool success = await DownloadFile(url, destPath);
                
                // A missing optional file leaves no error. Only the success log is skipped.
                if (!success && required)
                {
                    throw new Exception($"Failed to download {filename}");
                }
                
                if (success)
                {
                    GD.Print("[AIChat] ✓ Downloaded: " + filename);
                }
            }
            
            _modelStatusLabel.Text = "Download complete!";
            GD.Print("[AIChat] Download complete!");
            
            // Rescan models
            InitializeModels();
        }
        catch (Exception ex)
        {
            GD.PrintErr("[AIChat] Download failed: " + ex.Message);
            _modelStatusLabel.Text = "Download failed";
            // A bare throw keeps the original exception and stack, so OnDownloadModelFromCard's
            // catch can show "Download failed" on the models panel too.
            throw;
        }
    }
    
    private void ScanUserModels()
    {
        string userModelsPath = ProjectSettings.GlobalizePath("user://models/");
        
        if (!System.IO.Directory.Exists(userModelsPath))
        {
            GD.Print("[AIChat] user://models/ directory not found");
            return;
        }
            
        GD.Print("[AIChat] Scanning user://models/ at: " + userModelsPath);
        
        try
        {
            var directories = System.IO.Directory.GetDirectories(userModelsPath);
            foreach (var dir in directories)
            {
                var dirName = System.IO.Path.GetFileName(dir);
                
                var safetensorsFiles = System.IO.Directory.GetFiles(dir, "*.safetensors", System.IO.SearchOption.TopDirectoryOnly);
                var configPath = System.IO.Path.Combine(dir, "config.json");
                var tokenizerPath = System.IO.Path.Combine(dir, "tokenizer.json");
                
                bool hasConfig = System.IO.File.Exists(configPath);
                bool hasTokenizer = System.IO.File.Exists(tokenizerPath);
                
                if (safetensorsFiles.Length > 0 && hasConfig && hasTokenizer)
                {
                    var modelKey = "user_" + dirName;
                    if (!_availableModels.ContainsKey(modelKey))
                    {
                        long totalSize = 0;
                        foreach (var file in safetensorsFiles)
                        {
                            totalSize += new System.IO.FileInfo(file).Length;
                        }
                        
                        // The folder name has no organisation part, so the repo is inferred from
                        // substrings. DetectTokenizerType then works on that inferred name rather
                        // than on the folder name.
                        var repoName = GuessRepoName(dirName);
                        var tokenizerType = DetectTokenizerType(repoName);
                        // Only models detected as BPE can be selected and loaded. Every other
                        // tokenizer type produces a disabled card.
                        var isUsable = (tokenizerType == "bpe");
                        
                        _availableModels[modelKey] = new ModelInfo
                        {
                            Name = modelKey,
                            DisplayName = dirName + " (user://)",
                            HuggingFaceRepo = repoName,
                            SizeBytes = totalSize,
                            IsDownloaded = true,
                            LocalPath = dir,
                            TokenizerType = tokenizerType,
                            Format = "safetensors",
                            IsUsable = isUsable
                        };
                        
                        var usageStatus = isUsable ? "✓ Ready" : "⚠ Non-BPE";
                        GD.Print($"[AIChat] Found user model: {dirName} at {dir} ({tokenizerType}, {usageStatus})");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            GD.Print("[AIChat] Error scanning user://models/: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Case-sensitive substring checks, tried in order, where the first match wins. "SmolLM2-360M"
    /// still maps to the 135M repo string. A name with no match is returned unchanged, so
    /// "my-model" has no slash and would fail the repo-name split if someone tried to download it.
    /// </summary>
    private string GuessRepoName(string modelName)
    {
        if (modelName.Contains("SmolLM"))
            return "HuggingFaceTB/SmolLM2-135M-Instruct";
        if (modelName.Contains("TinyLlama"))
            return "TinyLlama/TinyLlama-1.1B-Chat-v1.0";
        if (modelName.Contains("Qwen"))
            return "Qwen/Qwen2.5-0.5B";
        return modelName;
    }
    
    /// <summary>
    /// Scans the hub folder under the cache root for models--Org--Name folders. It uses the first
    /// entry that Directory.GetDirectories returns under snapshots/, and that order is not
    /// guaranteed to be by date. The completeness test and the size sum are the same as in
    /// ScanUserModels.
    /// </summary>
    private void ScanHuggingFaceCache()
    {
        string cachePath = GetHuggingFaceCachePath();
        // A null root comes from an unknown OS with no HF_HOME set, and is reported the same way
        // as a missing folder.
        if (string.IsNullOrEmpty(cachePath) || !System.IO.Directory.Exists(cachePath))
        {
            GD.Print("[AIChat] HuggingFace cache not found at: " + cachePath);
            return;
        }
        
        GD.Print("[AIChat] Scanning HuggingFace cache: " + cachePath);
        
        try
        {
            // Look for models in hub directory
            string hubPath = System.IO.Path.Combine(cachePath, "hub");
            if (!System.IO.Directory.Exists(hubPath))
            {
                GD.Print("[AIChat] HuggingFace hub directory not found");
                return;
            }
            
            // Find model directories (format: models--OrganizationName--ModelName)
            var modelDirs = System.IO.Directory.GetDirectories(hubPath, "models--*");
            
            foreach (var dir in modelDirs)
            {
                // The repo name is rebuilt by replacing every "--", so a model name that itself
                // contains "--" comes back with extra slashes.
                string dirName = System.IO.Path.GetFileName(dir);
                // Convert models--HuggingFaceTB--SmolLM2-135M-Instruct to HuggingFaceTB/SmolLM2-135M-Instruct
                string repoName = dirName.Replace("models--", "").Replace("--", "/");
                
                // Find snapshot directory (usually only one, but could be multiple)
                string snapshotsPath = System.IO.Path.Combine(dir, "snapshots");
                // Folders without snapshots, or with an empty snapshots folder, are skipped
                // silently.
                if (!System.IO.Directory.Exists(snapshotsPath))
                    continue;
                
                var snapshotDirs = System.IO.Directory.GetDirectories(snapshotsPath);
                if (snapshotDirs.Length == 0)
                    continue;
                
                // Use the first snapshot
                string snapshotPath = snapshotDirs[0];
                
                // Find safetensors files
                var safetensorsFiles = System.IO.Directory.GetFiles(snapshotPath, "*.safetensors", System.IO.SearchOption.TopDirectoryOnly);
                
                // Check for config.json and tokenizer.json
                var configPath = System.IO.Path.Combine(snapshotPath, "config.json");
                var tokenizerPath = System.IO.Path.Combine(snapshotPath, "tokenizer.json");
                
                bool hasConfig = System.IO.File.Exists(configPath);
                bool hasTokenizer = System.IO.File.Exists(tokenizerPath);
                
                // A snapshot missing any of the three required file kinds is not listed at all,
                // unlike ShowModelManager, which lists it with ✗ marks.
                if (safetensorsFiles.Length > 0 && hasConfig && hasTokenizer)
                {
                    // Create model info
                    var modelKey = "hf_" + repoName.Replace("/", "_");
                    // The dictionary is cleared before each scan, so this check only matters when
                    // two cache folders map to the same key, in which case the first one wins.
                    if (!_availableModels.ContainsKey(modelKey))
                    {
                        // Calculate total size
                        long totalSize = 0;
                        foreach (var file in safetensorsFiles)
                        {
                            totalSize += new System.IO.FileInfo(file).Length;
                        }
                        
                        var tokenizerType = DetectTokenizerType(repoName);
                        var isUsable = (tokenizerType == "bpe");
                        _availableModels[modelKey] = new ModelInfo
                        {
                            Name = modelKey,
                            DisplayName = repoName ?? "",
                            HuggingFaceRepo = repoName,
                            SizeBytes = totalSize,
                            IsDownloaded = true,
                            LocalPath = snapshotPath,
                            TokenizerType = tokenizerType,
                            Format = "safetensors",
                            IsUsable = isUsable
                        };
                        
                        var usageStatus = isUsable ? "✓ Ready" : "⚠ Non-BPE";
                        GD.Print($"[AIChat] Found model: {repoName} at {snapshotPath} ({tokenizerType}, {usageStatus})");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            GD.Print("[AIChat] Error scanning HuggingFace cache: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Classifies by name alone, case-insensitively, without reading tokenizer.json. The BPE
    /// substrings are checked before "bert", so "Qwen/Qwen2.5-0.5B" gives "bpe", "distilbert-base"
    /// gives "wordpiece", and anything else gives "unknown".
    /// </summary>
    private string DetectTokenizerType(string modelName)
    {
        var lower = modelName.ToLower();
        
        // All decoder-only models use BPE
        if (lower.Contains("smol") || lower.Contains("phi") || lower.Contains("gpt") || 
            lower.Contains("llama") || lower.Contains("tinyllama") || lower.Contains("qwen") ||
            lower.Contains("mistral"))
        {
            return "bpe";
        }
        
        if (lower.Contains("bert"))
        {
            return "wordpiece";
        }
        
        return "unknown";
    }
    
    /// <summary>
    /// Returns the cache root, and the hub subfolder is added by the caller. A non-empty HF_HOME
    /// wins on every OS. Without it, each listed OS gets ~/.cache/huggingface, and any other OS
    /// gets null.
    /// </summary>
    private string GetHuggingFaceCachePath()
    {
        var os = OS.GetName();
        
        // Check for HF_HOME environment variable first
        string hfHome = System.Environment.GetEnvironmentVariable("HF_HOME");
        // HF_HOME is returned exactly as set, so it must point at the cache root that contains
        // "hub".
        if (!string.IsNullOrEmpty(hfHome))
            return hfHome;
        
        string userDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        
        switch (os)
        {
            case "Windows":
                return System.IO.Path.Combine(userDataPath, ".cache", "huggingface");
            case "Linux":
            case "FreeBSD":
            case "NetBSD":
            case "OpenBSD":
            case "BSD":
                return System.IO.Path.Combine(userDataPath, ".cache", "huggingface");
            case "macOS":
            case "OSX":
                return System.IO.Path.Combine(userDataPath, ".cache", "huggingface");
            default:
                return null;
        }
    }
    
    private void LoadChatHistory()
    {
        // Only logs. Sessions exist only in _chatSessions in memory and are not read from
        // CHATS_DIR here.
        GD.Print("[AIChat] Chat history loaded (empty)");
    }
    
    private void RemoveWelcomeMessage()
    {
        // The welcome panel is found by the node name set in CreateWelcomeMessage.
        var welcomeMsg = _chatMessagesContainer.GetNodeOrNull("WelcomeMessage");
        if (welcomeMsg != null)
        {
            welcomeMsg.QueueFree();
        }
    }
    
    /// <summary>
    /// Builds a small scene inside _viewport, which must already be assigned. Children are added in
    /// a fixed order, camera then light then mesh, and _Process relies on that order.
    /// </summary>
    private void Setup3DScene()
    {
        // Create 3D scene for viewport background
        _scene3D = new Node3D();
        _viewport.AddChild(_scene3D);
        
        // Create camera
        _camera = new Camera3D();
        _camera.Position = new Vector3(0, 2, 5);
        _scene3D.AddChild(_camera);
        // LookAt is deferred so that it runs at idle time, after the camera has been added to the
        // scene.
        _camera.CallDeferred(Node3D.MethodName.LookAt, Vector3.Zero);
        
        // Add some ambient lighting
        var light = new DirectionalLight3D();
        light.LightEnergy = 0.5f;
        light.RotationDegrees = new Vector3(-45, 45, 0);
        _scene3D.AddChild(light);
        
        // Add a simple 3D mesh
        var meshInstance = new MeshInstance3D();
        meshInstance.Mesh = new BoxMesh();
        _scene3D.AddChild(meshInstance);
    }
    
    /// <summary>
    /// Spins the scene's third child, the mesh added last in Setup3DScene, by 0.5 rad/s around Y
    /// and 0.3 rad/s around X. At 60 fps, delta is about 0.0167 s, so Y turns about 0.0083 rad per
    /// frame.
    /// </summary>
    public override void _Process(double delta)
    {
        // Rotate the 3D object for visual interest
        if (_scene3D != null && _scene3D.GetChildCount() > 2)
        {
            // The count check above makes index 2 exist, and the "as" cast skips any child that is
            // not a Node3D.
            var meshInstance = _scene3D.GetChild(2) as Node3D;
            if (meshInstance != null)
            {
                meshInstance.RotateY((float)delta * 0.5f);
                meshInstance.RotateX((float)delta * 0.3f);
            }
        }
    }
    
    private void OnNewChatPressed()
    {
        // A new session is refused mid-reply, because GenerateResponse is still writing into the
        // current label and would store its result in the new session.
        if (_isStreaming)
        {
            _modelStatusLabel.Text = "Wait for the reply to finish";
            return;
        }
        GD.Print("[AIChat] Creating new chat session");
        // The Guid keeps Ids unique. Names only carry hour and minute, so two chats started in the
        // same minute share a name.
        _currentSession = new ChatSession
        {
            Id = Guid.NewGuid().ToString(),
            Name = $"Chat {DateTime.Now:HH:mm}",
            Created = DateTime.Now
        };
        _chatSessions.Add(_currentSession);
        
        // Clear chat area
        foreach (Node child in _chatMessagesContainer.GetChildren())
        {
            // Old bubbles are queued for freeing and disappear at the end of the frame, while the
            // new welcome panel is added straight away.
            child.QueueFree();
        }
        
        // Add welcome message
        var welcomePanel = CreateWelcomeMessage();
        _chatMessagesContainer.AddChild(welcomePanel);
        
        // Update status
        _modelStatusLabel.Text = _transformerLoaded ? "Ready to chat" : "Load a model to start";
    }
    
    private PanelContainer CreateWelcomeMessage()
    {
        var panel = new PanelContainer();
        // RemoveWelcomeMessage looks for exactly this name.
        panel.Name = "WelcomeMessage";
        
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 20);
        margin.AddThemeConstantOverride("margin_top", 20);
        margin.AddThemeConstantOverride("margin_right", 20);
        margin.AddThemeConstantOverride("margin_bottom", 20);
        panel.AddChild(margin);
        
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 10);
        margin.AddChild(vbox);
        
        var title = new Label { Text = "Welcome to AI Chat" };
        title.AddThemeColorOverride("font_color", new Color(0.3f, 0.8f, 1f));
        title.AddThemeFontSizeOverride("font_size", 20);
        vbox.AddChild(title);
        
        var message = new Label 
        { 
            Text = "Load a model to start chatting with on-device AI.\nNo internet required - all processing happens locally!"
        };
        message.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.7f));
        message.AddThemeFontSizeOverride("font_size", 14);
        message.AutowrapMode = TextServer.AutowrapMode.Word;
        vbox.AddChild(message);
        
        return panel;
    }
    
    private void OnExportChatPressed()
    {
        if (_currentSession == null || (_currentSession.Messages.Count == 0 && !_isStreaming))
        {
            _modelStatusLabel.Text = "No chat to export";
            return;
        }
        
        try
        {
            // Create export directory
            string exportDir = ProjectSettings.GlobalizePath("user://exports/");
            DirAccess.MakeDirRecursiveAbsolute(exportDir);
            
            // Generate filename
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // The timestamp runs to the second and uses hyphens in place of colons, so the name is
            // valid on every desktop file system. A second export within the same second writes to
            // the same name.
            string filename = $"chat_export_{timestamp}.txt";
            string filepath = System.IO.Path.Combine(exportDir, filename);
            
            // Build export content
            var lines = new System.Collections.Generic.List<string>();
            lines.Add($"Chat Export - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            lines.Add($"Session: {_currentSession.Name}");
            // This prints the selection key (for example hf_…), not the display name, and shows
            // "Unknown" if nothing was ever selected.
            lines.Add($"Model: {_selectedModel ?? "Unknown"}");
            if (_lastTokensPerSecond > 0)
            {
                lines.Add($"Performance: {_lastTokensPerSecond:F1} tokens/second");
            }
            if (_isStreaming)
            {
                lines.Add($"⚡ STREAMING IN PROGRESS - Partial export");
            }
            lines.Add(new string('=', 60));
            lines.Add("");
            
            foreach (var msg in _currentSession.Messages)
            {
                // Any role other than "user" is labelled Assistant.
                string role = msg.Role == "user" ? "You" : "Assistant";
                lines.Add($"[{msg.Timestamp:HH:mm:ss}] {role}:");
                lines.Add(msg.Content);
                lines.Add("");
            }
            
            // If streaming, add partial message with indicator
            if (_isStreaming && !string.IsNullOrEmpty(_currentStreamingText))
            {
                lines.Add($"[{DateTime.Now:HH:mm:ss}] Assistant (streaming):");
                lines.Add(_currentStreamingText);
                lines.Add($"... [{_lastTokensPerSecond:F1} tok/s]");
                lines.Add("");
            }
            
            // Write to file
            System.IO.File.WriteAllLines(filepath, lines);
            
            string statusMsg = _isStreaming ? $"Exported stream to: {filename}" : $"Exported to: {filename}";
            _modelStatusLabel.Text = statusMsg;
            GD.Print($"[AIChat] Chat exported to: {filepath}");
            
            // Open exports folder
            OS.ShellOpen(exportDir);
        }
        catch (System.Exception ex)
        {
            GD.PrintErr($"[AIChat] Error exporting chat: {ex.Message}");
            _modelStatusLabel.Text = "Export failed";
        }
    }
    
    private void OnBackPressed()
    {
        GD.Print("[AIChat] Back to main menu");
        // Changing the scene frees this node together with its sessions and loaded flags. Models
        // already loaded into Loom are not unloaded here.
        GetTree().ChangeSceneToFile("res://scenes/home.tscn");
    }
    
    private void OnManageModelsPressed()
    {
        GD.Print("[AIChat] Opening models panel");
        _modelsPanel.Visible = true;
    }
    
    private void OnChatHistorySelected(long index)
    {
        // Only logs the index. No history is loaded.
        GD.Print($"[AIChat] Chat history selected: {index}");
    }
    
    /// <summary>
    /// Falls back to the SmolLM2 repo when the selection is empty or no longer in the list. The
    /// selected entry's HuggingFaceRepo must contain exactly one slash, or DownloadModel shows the
    /// "Invalid repository name" error.
    /// </summary>
    private void OnDownloadModelPressed()
    {
        // Download selected model or default
        if (!string.IsNullOrEmpty(_selectedModel) && _availableModels.ContainsKey(_selectedModel))
        {
            var model = _availableModels[_selectedModel];
            DownloadModel(model.HuggingFaceRepo);
        }
        else
        {
            // Default to SmolLM2-135M
            DownloadModel("HuggingFaceTB/SmolLM2-135M-Instruct");
        }
    }
    
    /// <summary>
    /// Validates the selection in two steps and shows a popup for each failure. Only then does it
    /// hide the panel and start LoadModel, which returns to this method at its first await.
    /// </summary>
    private void OnLoadModelPressed()
    {
        GD.Print("[AIChat] Load model button pressed");
        
        // A rescan can drop the key stored in _selectedModel, so its presence in the dictionary is
        // checked again here.
        if (string.IsNullOrEmpty(_selectedModel) || !_availableModels.ContainsKey(_selectedModel))
        {
            var statusLabel = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
            if (statusLabel != null)
                statusLabel.Text = "Please select a model first";
            
            var popup = new AcceptDialog();
            popup.Title = "No Model Selected";
            popup.DialogText = "Please select a model from the list.";
            AddChild(popup);
            popup.PopupCentered();
            return;
        }
        
        var model = _availableModels[_selectedModel];
        
        // This check also stops the download placeholder, whose LocalPath is null.
        if (!model.IsUsable)
        {
            var statusLabel = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
            if (statusLabel != null)
                statusLabel.Text = "Model is incomplete or unsupported";
            
            var popup = new AcceptDialog();
            popup.Title = "Model Unsupported";
            popup.DialogText = "This model is either incomplete or uses an unsupported tokenizer.\n\nOnly BPE tokenizers are currently supported.";
            AddChild(popup);
            popup.PopupCentered();
            return;
        }
        
        _modelsPanel.Visible = false;
        LoadModel(model);
    }
    
    /// <summary>
    /// Does the same download as DownloadModelAsync, but reports success and failure through popups
    /// and never rethrows, because nothing can await an async void method.
    /// </summary>
    private async void DownloadModel(string repoName)
    {
        GD.Print("[AIChat] Starting download of " + repoName);
        _modelStatusLabel.Text = "Downloading...";
        
        try
        {
            // Parse repo name
            var parts = repoName.Split('/');
            if (parts.Length != 2)
            {
                throw new Exception("Invalid repository name");
            }
            
            string org = parts[0];
            string modelName = parts[1];
            
            // Download to HuggingFace cache folder
            string modelDir;
            bool isDesktop = OS.GetName() == "Windows" || OS.GetName() == "Linux" || OS.GetName() == "macOS" || OS.GetName() == "OSX";
            
            if (isDesktop)
            {
                // Desktop: Use HuggingFace cache
                string userDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                string hfCacheBase = System.IO.Path.Combine(userDataPath, ".cache", "huggingface", "hub");
                string modelCacheName = $"models--{org}--{modelName}";
                string snapshotsDir = System.IO.Path.Combine(hfCacheBase, modelCacheName, "snapshots");
                
                // For downloaded files, we need to create a "main" snapshot directory
                // since we're downloading directly without go through git clone
                modelDir = System.IO.Path.Combine(snapshotsDir, "main");
                GD.Print("[AIChat] Downloading to HuggingFace cache: " + modelDir);
            }
            else
            {
                // Mobile: Use user:// directory
                string basePath = ProjectSettings.GlobalizePath("user://models/");
                
                // Extract model name as folder (e.g., "user://models/SmolLM2-135M-Instruct/")
                modelDir = System.IO.Path.Combine(basePath, modelName);
                GD.Print("[AIChat] Downloading to user directory: " + modelDir);
            }
            
            System.IO.Directory.CreateDirectory(modelDir);
            
            // Download files from HuggingFace
            string baseUrl = $"https://huggingface.co/{repoName}/resolve/main/";
            
            var filesToDownload = new Dictionary<string, bool>
            {
                { "config.json", true },
                { "model.safetensors", true },
                { "tokenizer.json", true },
                { "tokenizer_config.json", false }
            };
            
            int fileIndex = 0;
            foreach (var file in filesToDownload)
            {
                fileIndex++;
                string filename = file.Key;
                bool required = file.Value;
                
                string url = baseUrl + filename + "?download=true";
                string destPath = System.IO.Path.Combine(modelDir, filename);
                
                _modelStatusLabel.Text = $"Downloading {filename}... ({fileIndex}/{filesToDownload.Count})";
                GD.Print("[AIChat] Downloading: " + url);
                
                bool success = await DownloadFile(url, destPath);
                
                if (!success && required)
                {
                    throw new Exception($"Failed to download {filename}");
                }
                
                if (success)
                {
                    GD.Print("[AIChat] ✓ Downloaded: " + filename);
                }
            }
            
            _modelStatusLabel.Text = "Download complete!";
            GD.Print("[AIChat] Download complete!");
            
            // Rescan models - defer to avoid frame timeout
            CallDeferred(nameof(InitializeModels));
            // Both deferred calls run at idle time in the order they were queued.
            CallDeferred(nameof(RefreshModelListUI));
            
            var popup = new AcceptDialog();
            popup.Title = "Success";
            popup.DialogText = "Downloaded " + repoName + "!\n\nOpen Models panel and select it to load.";
            AddChild(popup);
            popup.PopupCentered();
        }
        catch (Exception ex)
        {
            GD.PrintErr("[AIChat] Download failed: " + ex.Message);
            _modelStatusLabel.Text = "Download failed";
            
            var popup = new AcceptDialog();
            popup.Title = "Download Failed";
            // Every failure, including an invalid repo name, gets the same hint about the internet
            // connection.
            popup.DialogText = "Error: " + ex.Message + "\n\nCheck your internet connection.";
            AddChild(popup);
            popup.PopupCentered();
        }
    }
    
    /// <summary>
    /// Downloads one URL straight to destPath with a temporary HttpRequest node, and resolves true
    /// only for HTTP 200 with the file present afterwards. Redirects are followed by calling this
    /// method again with one fewer redirect left. Starting at 10, calls at 10 down to 1 make
    /// requests, so at most nine redirects are followed and a tenth returns false.
    /// </summary>
    private async Task<bool> DownloadFile(string url, string destPath, int redirectsLeft = 10)
    {
        if (redirectsLeft <= 0)
        {
            GD.PrintErr("[AIChat] Too many redirects");
            return false;
        }
        
        var httpRequest = new HttpRequest();
        // A timeout of 0 disables the timeout, so a large weights file is not cut off part way.
        httpRequest.Timeout = 0;
        // The body is streamed to destPath instead of being held in memory, which matters for
        // multi-hundred-megabyte weights.
        httpRequest.DownloadFile = destPath;
        httpRequest.BodySizeLimit = -1;
        // The node must be in the tree to run its request. Every exit path below frees it with
        // QueueFree.
        AddChild(httpRequest);
        
        // Use TaskCompletionSource to wait properly
        var tcs = new TaskCompletionSource<bool>();
        
        // The handler is async so it can await the recursive call for a redirect. It finishes the
        // TaskCompletionSource exactly once on each path, and that is what the outer await waits
        // for.
        httpRequest.RequestCompleted += async (result, responseCode, headers, body) =>
        {
            GD.Print($"[AIChat] Response code: {responseCode}, Result: {result}");
            
            // Transport-level failures, such as DNS or connection errors, end here with false
            // before the status code is looked at.
            if (result != (long)HttpRequest.Result.Success)
            {
                GD.PrintErr($"[AIChat] Request failed with result: {result}");
                httpRequest.QueueFree();
                tcs.SetResult(false);
                return;
            }
            
            // Handle redirects (301, 302, 307, 308)
            if (responseCode == 301 || responseCode == 302 || responseCode == 307 || responseCode == 308)
            {
                // Find redirect URL in headers
                string locationHeader = null;
                foreach (var header in headers)
                {
                    if (header.ToLower().StartsWith("location:"))
                    {
                        // "location:" is 9 characters long. Lowercasing is used only for the
                        // match, so the URL keeps its original case.
                        locationHeader = header.Substring(9).Trim();
                        GD.Print("[AIChat] Redirect to: " + locationHeader);
                        break;
                    }
                }
                
                if (!string.IsNullOrEmpty(locationHeader))
                {
                    // Build full URL if relative
                    string redirectUrl;
                    if (locationHeader.StartsWith("http://") || locationHeader.StartsWith("https://"))
                    {
                        redirectUrl = locationHeader;
                    }
                    else if (locationHeader.StartsWith("/"))
                    {
                        // Absolute path redirect - use same host
                        var uri = new Uri(url);
                        redirectUrl = $"{uri.Scheme}://{uri.Host}{locationHeader}";
                    }
                    else
                    {
                        // Relative redirect (shouldn't happen often, but handle it)
                        string basePath = url.Substring(0, url.LastIndexOf('/') + 1);
                        // The base runs up to the last '/', so
                        // ".../resolve/main/config.json?download=true" gives ".../resolve/main/"
                        // plus the Location value.
                        redirectUrl = basePath + locationHeader;
                    }
                    
                    GD.Print($"[AIChat] Following redirect: {redirectUrl}");
                    
                    // Delete the partial file before redirecting
                    if (System.IO.File.Exists(destPath))
                    {
                        // The redirect response body may already have been written to destPath, so
                        // it is removed before the next request writes there.
                        System.IO.File.Delete(destPath);
                    }
                    
                    httpRequest.QueueFree();
                    
                    // Recursively download from the redirect URL with decremented counter
                    bool success = await DownloadFile(redirectUrl, destPath, redirectsLeft - 1);
                    tcs.SetResult(success);
                    return;
                }
            }
            
            // A 3xx with no Location header falls through to this point and counts as a failure.
            if (responseCode == 200)
            {
                // Verify file was downloaded
                if (System.IO.File.Exists(destPath))
                {
                    var fileInfo = new System.IO.FileInfo(destPath);
                    GD.Print($"[AIChat] ✓ Saved to: {destPath} ({fileInfo.Length} bytes)");
                    tcs.SetResult(true);
                }
                else
                {
                    GD.PrintErr("[AIChat] File not found after download: " + destPath);
                    tcs.SetResult(false);
                }
            }
            else
            {
                GD.PrintErr($"[AIChat] Download failed: HTTP {responseCode}");
                tcs.SetResult(false);
            }
            
            httpRequest.QueueFree();
        };
        
        var requestHeaders = new[] { "User-Agent: Godot/4.5", "Accept: */*" };
        // Request only starts the transfer. The result arrives later through RequestCompleted.
        var error = httpRequest.Request(url, requestHeaders, HttpClient.Method.Get);
        
        // If the request never started, the handler will never fire. Returning here, before
        // awaiting the task, keeps the method from waiting forever.
        if (error != Error.Ok)
        {
            GD.PrintErr($"[AIChat] Request error: {error}");
            httpRequest.QueueFree();
            return false;
        }
        
        // Wait for the download to complete
        return await tcs.Task;
    }
    
    /// <summary>
    /// Reads config.json, model.safetensors and tokenizer.json fully into memory on the main
    /// thread. It then hands them to Loom on thread-pool tasks, the tokenizer first and the
    /// transformer second. Each Loom reply must contain "success": true, or the step throws. Any
    /// failure clears both loaded flags, even if the tokenizer had already loaded.
    /// </summary>
    private async void LoadModel(ModelInfo model)
    {
        GD.Print("[AIChat] Loading model: " + model.DisplayName);
        _modelStatusLabel.Text = "Loading " + model.DisplayName + "...";
        _loadModelButton.Disabled = true;
        
        try
        {
            // Load config.json
            string configPath = System.IO.Path.Combine(model.LocalPath, "config.json");
            byte[] configData = System.IO.File.ReadAllBytes(configPath);
            GD.Print($"[AIChat] Loaded config.json ({configData.Length} bytes)");
            
            // Load model.safetensors
            string weightsPath = System.IO.Path.Combine(model.LocalPath, "model.safetensors");
            // Only the single file named model.safetensors is read, although the scanners accept
            // any *.safetensors file. A folder holding differently named weights therefore fails
            // here with a file-not-found error.
            byte[] weightsData = System.IO.File.ReadAllBytes(weightsPath);
            // Integer division truncates. For example, 270,000,000 bytes logs as 257 MB.
            GD.Print($"[AIChat] Loaded model.safetensors ({weightsData.Length / 1024 / 1024} MB)");
            
            // Load tokenizer.json
            string tokenizerPath = System.IO.Path.Combine(model.LocalPath, "tokenizer.json");
            byte[] tokenizerData = System.IO.File.ReadAllBytes(tokenizerPath);
            GD.Print($"[AIChat] Loaded tokenizer.json ({tokenizerData.Length} bytes)");
            
            // Load tokenizer into Loom - run on background thread
            await Task.Run(() =>
            {
                string tokenizerResult = Loom.LoadTokenizerFromBytes(tokenizerData);
                GD.Print("[AIChat] Tokenizer load result: " + tokenizerResult);
                
                var tokenizerResultJson = JsonDocument.Parse(tokenizerResult);
                // GetBoolean throws if "success" is present but not a boolean. That throw
                // propagates like the explicit one and ends in the catch below.
                if (tokenizerResultJson.RootElement.TryGetProperty("success", out var tokenizerSuccess) && 
                    tokenizerSuccess.GetBoolean())
                {
                    _tokenizerLoaded = true;
                    GD.Print("[AIChat] ✓ Tokenizer loaded successfully");
                }
                else
                {
                    throw new Exception("Failed to load tokenizer");
                }
            });
            
            // Load transformer into Loom - run on background thread
            await Task.Run(() =>
            {
                string transformerResult = Loom.LoadTransformerFromBytes(configData, weightsData);
                GD.Print("[AIChat] Transformer load result: " + transformerResult);
                
                var transformerResultJson = JsonDocument.Parse(transformerResult);
                if (transformerResultJson.RootElement.TryGetProperty("success", out var success) && 
                    success.GetBoolean())
                {
                    _transformerLoaded = true;
                    _loadedModelPath = model.LocalPath;
                    GD.Print("[AIChat] ✓ Transformer loaded successfully");
                }
                else
                {
                    throw new Exception("Failed to load transformer");
                }
            });
            
            // Status updates run after each await, so they take place after both background steps
            // have completed.
            _modelStatusLabel.Text = "✓ " + model.DisplayName + " loaded!";
            
            // Also update modelsPanel status label
            var modelsPanelStatus = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
            if (modelsPanelStatus != null)
                modelsPanelStatus.Text = "✓ " + model.DisplayName + " loaded successfully!";
            
            GD.Print("[AIChat] Model fully loaded: " + model.DisplayName);
            _loadModelButton.Disabled = false;
            
        }
        catch (Exception ex)
        {
            GD.PrintErr("[AIChat] Error loading model: " + ex.Message);
            _modelStatusLabel.Text = "Error: " + ex.Message;
            
            var modelsPanelStatus = GetNodeOrNull<Label>("ModelsPanel/MarginContainer/VBox/ModelStatus");
            if (modelsPanelStatus != null)
                modelsPanelStatus.Text = "Error loading model: " + ex.Message;
                
            // The load button is re-enabled on failure as well as on success.
            _loadModelButton.Disabled = false;
            _transformerLoaded = false;
            _tokenizerLoaded = false;
        }
    }
    
    /// <summary>
    /// Trims the input and checks three conditions in order: non-empty text, an existing session,
    /// and both loaded flags. Each refusal keeps the typed text. Send stays disabled until
    /// GenerateResponse returns, and GenerateResponse catches its own errors, so the button is
    /// re-enabled after failures as well.
    /// </summary>
    private async void OnSendMessagePressed()
    {
        string message = _messageInput.Text.Trim();
        if (string.IsNullOrEmpty(message)) return;
        
        if (_currentSession == null)
        {
            _modelStatusLabel.Text = "Please start a new chat first";
            return;
        }
        
        if (!_transformerLoaded || !_tokenizerLoaded)
        {
            _modelStatusLabel.Text = "Please load a model first";
            return;
        }
        
        GD.Print("[AIChat] Sending message: " + message);
        
        // Add user message
        AddMessageToChat("user", message);
        // The input is cleared only after the message is shown and stored in the session.
        _messageInput.Text = "";
        _sendButton.Disabled = true;
        
        // Generate response using transformer
        await GenerateResponse(message);
        
        _sendButton.Disabled = false;
    }
    
    /// <summary>
    /// Encodes only the latest user message, so earlier turns in the session are not sent to the
    /// model. It then asks Loom for one token at a time, up to 256, appends each token ID, decodes
    /// that single token, and adds its text to the bubble. It stops at 256 tokens, at an
    /// end-of-sequence flag, or at a failed step without an error message.
    /// </summary>
    private async Task GenerateResponse(string userMessage)
    {
        Label assistantLabel = null;
        DateTime startTime = DateTime.Now;
        int tokenCount = 0;
        
        _isStreaming = true;
        _currentStreamingText = "";
        
        try
        {
            // Create assistant message container for streaming
            var (messageContainer, label) = CreateMessageBubble("assistant", "");
            assistantLabel = label;
            _chatMessagesContainer.AddChild(messageContainer);
            // Scrolling is deferred so the container has laid out the new bubble before the scroll
            // range is read.
            CallDeferred(nameof(ScrollToBottom));
            
            // Encode the prompt to token IDs using the Loom tokenizer - run on background thread
            var encodeResult = await Task.Run(() => Loom.EncodeText(userMessage, false));
            var encodeJson = JsonDocument.Parse(encodeResult);
            
            if (!encodeJson.RootElement.TryGetProperty("success", out var encSuccess) || !encSuccess.GetBoolean())
            {
                throw new Exception("Failed to encode prompt");
            }
            
            var idsElement = encodeJson.RootElement.GetProperty("ids");
            var inputIds = new List<int>();
            foreach (var id in idsElement.EnumerateArray())
            {
                // IDs arrive as unsigned values and are cast to int for the list that is sent back
                // to GenerateNextToken.
                inputIds.Add((int)id.GetUInt32());
            }
            GD.Print($"[AIChat] Encoded prompt to {inputIds.Count} tokens");
            
            // Generate tokens autoregressively
            var currentIds = new List<int>(inputIds);
            string generatedText = "";
            int maxTokens = 256;
            float temperature = 0.8f;
            
            for (int step = 0; step < maxTokens; step++)
            {
                // Call next token generation - run on background thread
                var idsJson = JsonSerializer.Serialize(currentIds);
                // The whole sequence so far, prompt plus generated tokens, is serialized and sent
                // on every step. For example, [12,34] grows to [12,34,56] after one step, so the
                // work per step grows with length.
                var nextTokenResult = await Task.Run(() => Loom.GenerateNextToken(idsJson, temperature));
                var tokenJson = JsonDocument.Parse(nextTokenResult);
                
                if (!tokenJson.RootElement.TryGetProperty("success", out var tokenSuccess) || !tokenSuccess.GetBoolean())
                {
                    // A failure that carries an "error" message throws and is shown in the bubble.
                    // A failure without one just ends the reply with the text gathered so far.
                    if (tokenJson.RootElement.TryGetProperty("error", out var error))
                    {
                        throw new Exception(error.GetString());
                    }
                    break;
                }
                
                int nextToken = tokenJson.RootElement.GetProperty("token").GetInt32();
                // The end-of-sequence token is still appended, counted and decoded before the
                // check at the bottom ends the loop.
                bool isEos = tokenJson.RootElement.GetProperty("is_eos").GetBoolean();
                
                // Add to sequence
                currentIds.Add(nextToken);
                tokenCount++;
                
                // Decode just this token to text - run on background thread
                var decodeResult = await Task.Run(() =>
                {
                    // Each token is decoded on its own, and the pieces are joined by plain string
                    // concatenation.
                    var tokenIdJson = JsonSerializer.Serialize(new uint[] { (uint)nextToken });
                    return Loom.DecodeTokens(tokenIdJson, true);
                });
                var decodeJson = JsonDocument.Parse(decodeResult);
                
                if (decodeJson.RootElement.TryGetProperty("success", out var decSuccess) && decSuccess.GetBoolean())
                {
                    string tokenText = decodeJson.RootElement.GetProperty("text").GetString();
                    generatedText += tokenText;
                    
                    // Update streaming properties
                    _currentStreamingText = generatedText;
                    double elapsedSoFar = (DateTime.Now - startTime).TotalSeconds;
                    // The zero guard avoids dividing by zero when the first token arrives within
                    // clock resolution.
                    _lastTokensPerSecond = elapsedSoFar > 0 ? tokenCount / elapsedSoFar : 0;
                    
                    // Update display
                    if (assistantLabel != null)
                    {
                        assistantLabel.Text = generatedText;
                        CallDeferred(nameof(ScrollToBottom));
                    }
                    
                    // Update status
                    _modelStatusLabel.Text = $"Generating... {tokenCount} tokens @ {_lastTokensPerSecond:F1} tok/s";
                    
                    // Yield to allow UI update
                    await Task.Delay(10);
                }
                
                // Check for EOS
                if (isEos)
                {
                    GD.Print("[AIChat] Generation stopped at EOS token");
                    break;
                }
            }
            
            // Calculate metrics
            double elapsed = (DateTime.Now - startTime).TotalSeconds;
            // There is no guard here. For example, 40 tokens in 2.5 s gives 16.0 tok/s, and zero
            // tokens gives 0.
            double tokensPerSecond = tokenCount / elapsed;
            _lastTokensPerSecond = tokensPerSecond;
            GD.Print($"[AIChat] Generated {tokenCount} tokens in {elapsed:F2}s ({tokensPerSecond:F1} tokens/s)");
            
            GD.Print("[AIChat] Generated response: " + generatedText);
            
            // Store final response in session
            if (_currentSession != null && !string.IsNullOrEmpty(generatedText))
            {
                // Only non-empty replies are stored, so an empty reply leaves an empty bubble and
                // no assistant message in the session.
                _currentSession.Messages.Add(new ChatMessage
                {
                    Role = "assistant",
                    Content = generatedText,
                    Timestamp = DateTime.Now
                });
            }
            
            // Update status with performance metrics
            _modelStatusLabel.Text = $"Generated {tokenCount} tokens @ {tokensPerSecond:F1} tok/s";
            
            // Mark streaming as complete
            _isStreaming = false;
            
        }
        catch (Exception ex)
        {
            GD.PrintErr("[AIChat] Error generating response: " + ex.Message);
            _isStreaming = false;
            
            // The label is set right after the bubble is created, so the else branch only runs if
            // building the bubble itself failed.
            if (assistantLabel != null)
            {
                assistantLabel.Text = "Error: " + ex.Message;
            }
            else
            {
                AddMessageToChat("assistant", "Error: " + ex.Message);
            }
        }
    }
    
    /// <summary>
    /// Returns the message label as well as the panel, so GenerateResponse can rewrite the text
    /// while streaming. User bubbles are blue-tinted and every other role is grey.
    /// </summary>
    private (PanelContainer, Label) CreateMessageBubble(string role, string content)
    {
        var panel = new PanelContainer();
        
        var styleBox = new StyleBoxFlat
        {
            BgColor = role == "user" ? new Color(0.2f, 0.3f, 0.5f, 0.8f) : new Color(0.3f, 0.3f, 0.3f, 0.8f),
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10
        };
        styleBox.ContentMarginLeft = 15f;
        styleBox.ContentMarginRight = 15f;
        styleBox.ContentMarginTop = 10f;
        styleBox.ContentMarginBottom = 10f;
        panel.AddThemeStyleboxOverride("panel", styleBox);
        
        var vbox = new VBoxContainer();
        panel.AddChild(vbox);
        
        var roleLabel = new Label { Text = role == "user" ? "You" : "Assistant" };
        roleLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.7f));
        roleLabel.AddThemeFontSizeOverride("font_size", 12);
        vbox.AddChild(roleLabel);
        
        var messageLabel = new Label 
        { 
            Text = content
        };
        messageLabel.AutowrapMode = TextServer.AutowrapMode.Word;
        messageLabel.CustomMinimumSize = new Vector2(0, 0); // Allow natural size
        vbox.AddChild(messageLabel);
        
        return (panel, messageLabel);
    }
    
    private void AddMessageToChat(string role, string content)
    {
        // Remove welcome message if exists
        if (role == "user")
        {
            // The welcome panel is removed only when the user posts, because assistant bubbles
            // follow a user message anyway.
            RemoveWelcomeMessage();
        }
        
        // Add to session
        var message = new ChatMessage
        {
            Role = role,
            Content = content,
            Timestamp = DateTime.Now
        };
        // With no session, the message is still drawn but not stored.
        _currentSession?.Messages.Add(message);
        
        // Create message bubble
        var (panel, label) = CreateMessageBubble(role, content);
        _chatMessagesContainer.AddChild(panel);
        
        // Scroll to bottom
        CallDeferred(nameof(ScrollToBottom));
    }
    
    private void ScrollToBottom()
    {
        // Setting the position to the scrollbar's maximum shows the newest bubble. This needs the
        // layout pass that the deferred call waits for.
        _chatScrollContainer.ScrollVertical = (int)_chatScrollContainer.GetVScrollBar().MaxValue;
    }
    
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. The "0.##" format
    /// drops trailing zeros, so 1536 gives "1.5 KB", 1024 gives "1 KB" and 0 gives "0 B".
    /// </summary>
    private string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int order = 0;
        
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        
        return $"{size:0.##} {sizes[order]}";
    }
    
    /// <summary>
    /// Builds a separate popup that lists model folders with a per-file checklist, scanning both
    /// locations again independently of _availableModels. Unlike the card scanners, it lists
    /// folders even when files are missing, and the cache path here is always under the user
    /// profile.
    /// </summary>
    private void ShowModelManager()
    {
        GD.Print("[AIChat] Opening model manager");
        
        var dialog = new AcceptDialog();
        dialog.Title = "Model Manager";
        dialog.DialogText = "";
        dialog.Size = new Vector2I(700, 600);
        
        var scrollContainer = new ScrollContainer();
        scrollContainer.CustomMinimumSize = new Vector2(680, 500);
        dialog.AddChild(scrollContainer);
        
        var vbox = new VBoxContainer();
        scrollContainer.AddChild(vbox);
        
        bool foundModels = false;
        
        // 1. Check user://models/ (mobile-friendly directory)
        string userModelsPath = ProjectSettings.GlobalizePath("user://models/");
        if (DirAccess.DirExistsAbsolute(userModelsPath))
        {
            var sectionLabel = new Label { Text = "Mobile Models (user://models/)" };
            sectionLabel.AddThemeColorOverride("font_color", new Color(0.5f, 0.8f, 1f));
            sectionLabel.AddThemeFontSizeOverride("font_size", 18);
            vbox.AddChild(sectionLabel);
            
            var sep = new HSeparator();
            vbox.AddChild(sep);
            
            var dir = DirAccess.Open(userModelsPath);
            if (dir != null)
            {
                dir.ListDirBegin();
                string folder = dir.GetNext();
                // DirAccess.GetNext returns an empty string once the listing is exhausted.
                while (folder != "")
                {
                    if (dir.CurrentIsDir() && folder != "." && folder != "..")
                    {
                        foundModels = true;
                        string modelPath = userModelsPath + folder;
                        AddModelInfo(vbox, folder, modelPath, dialog, "mobile");
                    }
                    folder = dir.GetNext();
                }
                dir.ListDirEnd();
            }
        }
        
        // 2. Check HuggingFace cache (desktop convenience)
        if (OS.GetName() == "Windows" || OS.GetName() == "Linux" || OS.GetName() == "macOS" || OS.GetName() == "OSX")
        {
            string hubPath = null;
            string userDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            
            if (OS.GetName() == "Windows")
            {
                hubPath = System.IO.Path.Combine(userDataPath, ".cache", "huggingface", "hub");
            }
            else // Linux/macOS
            {
                hubPath = System.IO.Path.Combine(userDataPath, ".cache", "huggingface", "hub");
            }
            
            if (System.IO.Directory.Exists(hubPath))
            {
                // Add spacing after user models section
                if (foundModels)
                {
                    var spacer = new Control();
                    spacer.CustomMinimumSize = new Vector2(0, 20);
                    vbox.AddChild(spacer);
                }
                
                var sectionLabel = new Label { Text = "HuggingFace Cache (~/.cache/huggingface/hub)" };
                sectionLabel.AddThemeColorOverride("font_color", new Color(1f, 0.8f, 0.5f));
                sectionLabel.AddThemeFontSizeOverride("font_size", 18);
                vbox.AddChild(sectionLabel);
                
                var sep = new HSeparator();
                vbox.AddChild(sep);
                
                try
                {
                    var dirs = System.IO.Directory.GetDirectories(hubPath);
                    foreach (var dir in dirs)
                    {
                        var dirName = System.IO.Path.GetFileName(dir);
                        
                        // Look for models--* directories
                        if (dirName.StartsWith("models--"))
                        {
                            // A models--* folder counts as found even if it has no usable
                            // snapshot, so the "No models found" text can be suppressed by such
                            // folders.
                            foundModels = true;
                            string repoName = dirName.Replace("models--", "").Replace("--", "/");
                            
                            // Find snapshot directory
                            var snapshotsPath = System.IO.Path.Combine(dir, "snapshots");
                            if (System.IO.Directory.Exists(snapshotsPath))
                            {
                                var snapshotDirs = System.IO.Directory.GetDirectories(snapshotsPath);
                                if (snapshotDirs.Length > 0)
                                {
                                    var snapshotPath = snapshotDirs[0];
                                    AddModelInfo(vbox, repoName, snapshotPath, dialog, "huggingface");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GD.PrintErr("[AIChat] Error scanning HuggingFace cache: " + ex.Message);
                }
            }
        }
        
        if (!foundModels)
        {
            var noModelsLabel = new Label 
            { 
                Text = "No models found.\n\nDownload models using:\n• 'Download Model' button (mobile)\n• huggingface-cli download <model-name> (desktop)"
            };
            noModelsLabel.HorizontalAlignment = HorizontalAlignment.Center;
            noModelsLabel.AddThemeFontSizeOverride("font_size", 14);
            vbox.AddChild(noModelsLabel);
        }
        
        AddChild(dialog);
        dialog.PopupCentered();
    }
    
    private void AddModelInfo(VBoxContainer parent, string modelName, string modelPath, AcceptDialog parentDialog, string source = "mobile")
    {
        var panel = new PanelContainer();
        var styleBox = new StyleBoxFlat
        {
            BgColor = new Color(0.2f, 0.2f, 0.2f, 0.9f),
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8
        };
        styleBox.ContentMarginLeft = 10f;
        styleBox.ContentMarginRight = 10f;
        styleBox.ContentMarginTop = 10f;
        styleBox.ContentMarginBottom = 10f;
        panel.AddThemeStyleboxOverride("panel", styleBox);
        parent.AddChild(panel);
        
        var hbox = new HBoxContainer();
        panel.AddChild(hbox);
        
        var infoVBox = new VBoxContainer();
        infoVBox.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hbox.AddChild(infoVBox);
        
        var nameLabel = new Label { Text = modelName };
        nameLabel.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f));
        nameLabel.AddThemeFontSizeOverride("font_size", 16);
        infoVBox.AddChild(nameLabel);
        
        var pathLabel = new Label { Text = "Path: " + modelPath };
        pathLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.6f));
        pathLabel.AddThemeFontSizeOverride("font_size", 10);
        infoVBox.AddChild(pathLabel);
        
        // Check for model files
        string configPath;
        string tokenizerPath;
        string weightsPath;
        
        if (source == "huggingface")
        {
            // Use System.IO.Path for file system paths
            configPath = System.IO.Path.Combine(modelPath, "config.json");
            tokenizerPath = System.IO.Path.Combine(modelPath, "tokenizer.json");
            weightsPath = System.IO.Path.Combine(modelPath, "model.safetensors");
        }
        else
        {
            // Use simple string concatenation for Godot user:// paths
            configPath = modelPath + "/config.json";
            tokenizerPath = modelPath + "/tokenizer.json";
            weightsPath = modelPath + "/model.safetensors";
        }
        
        string filesInfo = "";
        bool hasConfig = (source == "huggingface") ? System.IO.File.Exists(configPath) : FileAccess.FileExists(configPath);
        
        if (hasConfig)
        {
            // For user folders, the path is already an absolute OS path, so GlobalizePath leaves
            // it unchanged.
            long configSize = new System.IO.FileInfo((source == "huggingface") ? configPath : ProjectSettings.GlobalizePath(configPath)).Length;
            filesInfo += $"✓ config.json ({FormatBytes(configSize)})\n";
            
            try
            {
                string configContent;
                if (source == "huggingface")
                {
                    configContent = System.IO.File.ReadAllText(configPath);
                }
                else
                {
                    var file = FileAccess.Open(configPath, FileAccess.ModeFlags.Read);
                    // A failed open gives empty content instead of an exception, so the preview is
                    // simply blank.
                    configContent = file?.GetAsText() ?? "";
                    file?.Close();
                }
                // The whole file is read just for this preview. For example, a 300-character
                // config shows its first 100 characters followed by "...".
                string preview = configContent.Length > 100 ? configContent.Substring(0, 100) + "..." : configContent;
                filesInfo += $"  Preview: {preview}\n";
            }
            catch (Exception ex)
            {
                filesInfo += $"  Error reading: {ex.Message}\n";
            }
        }
        else
        {
            filesInfo += "✗ config.json missing\n";
        }
        
        bool hasTokenizer = (source == "huggingface") ? System.IO.File.Exists(tokenizerPath) : FileAccess.FileExists(tokenizerPath);
        if (hasTokenizer)
        {
            long tokenizerSize = new System.IO.FileInfo((source == "huggingface") ? tokenizerPath : ProjectSettings.GlobalizePath(tokenizerPath)).Length;
            filesInfo += $"✓ tokenizer.json ({FormatBytes(tokenizerSize)})\n";
            
            try
            {
                string tokenizerContent;
                if (source == "huggingface")
                {
                    tokenizerContent = System.IO.File.ReadAllText(tokenizerPath);
                }
                else
                {
                    var file = FileAccess.Open(tokenizerPath, FileAccess.ModeFlags.Read);
                    tokenizerContent = file?.GetAsText() ?? "";
                    file?.Close();
                }
                string preview = tokenizerContent.Length > 100 ? tokenizerContent.Substring(0, 100) + "..." : tokenizerContent;
                filesInfo += $"  Preview: {preview}\n";
            }
            catch (Exception ex)
            {
                filesInfo += $"  Error reading: {ex.Message}\n";
            }
        }
        else
        {
            filesInfo += "✗ tokenizer.json missing\n";
        }
        
        bool hasWeights = (source == "huggingface") ? System.IO.File.Exists(weightsPath) : FileAccess.FileExists(weightsPath);
        if (hasWeights)
        {
            long weightsSize = new System.IO.FileInfo((source == "huggingface") ? weightsPath : ProjectSettings.GlobalizePath(weightsPath)).Length;
            filesInfo += $"✓ model.safetensors ({FormatBytes(weightsSize)})";
        }
        else
        {
            filesInfo += "✗ model.safetensors missing";
        }
        
        var filesLabel = new Label { Text = filesInfo };
        filesLabel.AddThemeColorOverride("font_color", new Color(0.8f, 0.8f, 0.8f));
        filesLabel.AddThemeFontSizeOverride("font_size", 12);
        infoVBox.AddChild(filesLabel);
        
        // Only show delete button for mobile models (user:// or local)
        if (source == "mobile")
        {
            var deleteBtn = new Button
            {
                Text = "Delete"
            };
            deleteBtn.CustomMinimumSize = new Vector2(80, 0);
            // The confirmation dialog is created fresh on each press.
            deleteBtn.Pressed += () => {
                var confirmDialog = new ConfirmationDialog();
                confirmDialog.DialogText = $"Delete model '{modelName}'?\nThis will remove all associated files.";
                confirmDialog.Confirmed += () => {
                    // After deleting, the old manager is hidden and a new one is built, so the
                    // listing reflects the files that remain. The chat panel's cards are not
                    // rescanned.
                    DeleteModel(modelPath, modelName);
                    parentDialog.Hide();
                    ShowModelManager();
                };
                AddChild(confirmDialog);
                confirmDialog.PopupCentered();
            };
            hbox.AddChild(deleteBtn);
        }
        else
        {
            // Add a info label for HuggingFace cache models
            var infoLabel = new Label
            {
                Text = "(HF Cache)"
            };
            infoLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.6f));
            hbox.AddChild(infoLabel);
        }
    }
    
    /// <summary>
    /// Deletes only the files directly inside the folder. Subfolders are left, and then the folder
    /// itself is removed if possible. The "deleted" popup appears whenever the folder could be
    /// opened, even if removing the folder failed.
    /// </summary>
    private void DeleteModel(string modelPath, string modelName)
    {
        GD.Print("[AIChat] Deleting model: " + modelName);
        
        var dir = DirAccess.Open(modelPath);
        if (dir != null)
        {
            dir.ListDirBegin();
            string file = dir.GetNext();
            while (file != "")
            {
                if (!dir.CurrentIsDir())
                {
                    string fullPath = modelPath + "/" + file;
                    GD.Print("[AIChat] Deleting file: " + fullPath);
                    DirAccess.RemoveAbsolute(fullPath);
                }
                file = dir.GetNext();
            }
            dir.ListDirEnd();
            
            // Try to remove the directory (will fail if not empty, which is fine)
            DirAccess.RemoveAbsolute(modelPath);
            
            GD.Print("[AIChat] Model deleted: " + modelName);
            
            var popup = new AcceptDialog();
            popup.Title = "Model Deleted";
            popup.DialogText = $"Model '{modelName}' has been deleted.";
            AddChild(popup);
            popup.PopupCentered();
        }
        else
        {
            GD.PrintErr("[AIChat] Failed to open directory: " + modelPath);
            
            var popup = new AcceptDialog();
            popup.Title = "Error";
            popup.DialogText = "Failed to delete model.";
            AddChild(popup);
            popup.PopupCentered();
        }
    }
    
    // Data structures
    public class ChatSession
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
    }
    
    public class ChatMessage
    {
        /// <summary>
        /// Set to "user" or "assistant" in this file. Export and the bubbles treat any value other
        /// than "user" as the assistant.
        /// </summary>
        public string Role { get; set; }
        public string Content { get; set; }
        public DateTime Timestamp { get; set; }
    }
    
    public class ModelInfo
    {
        /// <summary>
        /// Holds the same key the entry is stored under in _availableModels.
        /// </summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string HuggingFaceRepo { get; set; }
        public long SizeBytes { get; set; }
        public bool IsDownloaded { get; set; }
        /// <summary>
        /// Null for the download placeholder. Otherwise it is the folder that LoadModel reads the
        /// three files from.
        /// </summary>
        public string LocalPath { get; set; }
        public string TokenizerType { get; set; }
        public string Format { get; set; }
        /// <summary>
        /// True only when TokenizerType is "bpe" for a downloaded entry. It decides whether the
        /// card shows Select and whether LoadModel is allowed to run.
        /// </summary>
        public bool IsUsable { get; set; }
    }
}

/*
 * Drives a Godot screen for building image classifiers: a project picker listing folders under the
 * user projects directory, and a workspace where each class is a subfolder of grayscale PNG
 * captures taken from a camera feed or the game viewport. Training loads every sample, labels it
 * by its class's position in _classNames, and runs a forward, loss, backward and update loop
 * through the native Loom step API on a worker thread, then writes model.json and classes.json.
 * Inference grabs a frame every half second and shows a score per class. The native handle in
 * _stepState is shared by training, loading, inference and teardown, and the code frees an
 * existing handle before creating another. A share server and client, added as children, publish
 * trained projects and download others by PIN.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public partial class Classification : Control
{
	/// <summary>
	/// Which of the two panels is showing; _Process checks it so inference only runs while the
	/// workspace is open.
	/// </summary>
	private enum ViewState { ProjectSelection, Workspace }
	private ViewState _currentView = ViewState.ProjectSelection;

	// Project Selection Elements
	private Control _projectSelectionView;
	private Control _workspaceView;
	private GridContainer _projectsGrid;
	private Button _createProjectBtn;
	private Label _noProjectsLabel;
	private Button _backToMenuBtn;
	
	// Network Sharing (Project Selection)
	private Button _shareToggle;
	private Button _findSharesBtn;
	private Label _pinLabel;
	/// <summary>
	/// Created in _Ready rather than the scene and parented to this node, so they stay in the tree
	/// only as long as this screen does.
	/// </summary>
	private ClassificationShareServer _shareServer;
	private ClassificationShareClient _shareClient;
	
	// Workspace Elements
	private Button _backToProjectsBtn;
	private Label _projectTitle;
	private Label _statusIndicator;
	
	// Live camera feed
	private TextureRect _cameraFeed;
	private Label _inferenceLabel;
	private ProgressBar _confidenceBar;
	
	// Class management
	private VBoxContainer _classContainer;
	private Button _addClassBtn;
	
	// Training
	private Label _trainingStatusLabel;
	private Button _trainButton;
	private Button _runToggle;
	
	// Project actions
	private Button _deleteProjectBtn;

	// New UI elements for Capture/Dropdown workflow
	private Label _selectedLabel;
	private Button _captureSelectedBtn;
	private OptionButton _classOptionBtn;
	/// <summary>
	/// Epochs and learning rate are read from these spin boxes when training starts; the reset
	/// action also rereads the rate.
	/// </summary>
	private SpinBox _epochsSpinBox;
	private SpinBox _lrSpinBox;

	// Camera for classification
	private Camera3D _camera;
	private SubViewport _cameraViewport;
	
	// Project paths
	private string _projectsBasePath = "user://projects/classification";
	private string _projectName = "";
	private string _projectPath = "";
	
	// Class data
	private List<string> _classNames = new List<string>();
	private Dictionary<string, List<string>> _classSamples = new Dictionary<string, List<string>>();
	
	// Training state
	private bool _isTraining = false;
	private bool _isInferring = false;
	private bool _modelReady = false;
	/// <summary>
	/// Opaque native handle from LoomInitStepState; 0 means none exists, and each free is guarded
	/// by a nonzero check and followed by resetting or replacing the value.
	/// </summary>
	private long _stepState = 0;
	/// <summary>
	/// Set from _classNames.Count when training starts and from the classes.json length in
	/// LoadModel; it sets the width of each one-hot target.
	/// </summary>
	private int _numClasses = 0;
	/// <summary>
	/// Reset to the spin box value at the start of each run and decayed after every training step.
	/// </summary>
	private float _learningRate = 0.01f;
	private int _trainingSteps = 0;
	
	// Timing
	private double _inferenceTimer = 0;
	
	// UI tracking
	private readonly List<HBoxContainer> _classRows = new List<HBoxContainer>();
	/// <summary>
	/// Empty means nothing selected, which keeps the capture button disabled until SelectClass
	/// fills it.
	/// </summary>
	private string _selectedClassName = "";
	
	// Card styling
	private readonly Color _cardBgColor = new Color(0.15f, 0.15f, 0.18f, 1.0f);
	private readonly Color _cardBorderColor = new Color(0.3f, 0.3f, 0.35f, 1.0f);
	private readonly Color _accentColor = new Color(0.4f, 0.6f, 1.0f, 1.0f);
	
	// Pairing UI
	private VBoxContainer _discoveryList;
	private ProgressBar _downloadProgress;
	private List<ClassificationShareClient.DiscoveredServer> _discoveredServers = new();
	/// <summary>
	/// Concatenated addresses, counts and project names from the last discovery update; an
	/// identical string means nothing changed, so the list is not rebuilt.
	/// </summary>
	private string _lastDiscoveryHash = "";

	/// <summary>
	/// Looks up scene nodes by their unique names (the % prefix), so every one of these must exist
	/// in the scene with that name, then wires handlers and opens the project picker.
	/// </summary>
	public override void _Ready()
	{
		// Get references - Views
		_projectSelectionView = GetNode<Control>("%ProjectSelectionView");
		_workspaceView = GetNode<Control>("%WorkspaceView");
		_projectsGrid = GetNode<GridContainer>("%ProjectsGrid");
		_createProjectBtn = GetNode<Button>("%CreateProjectBtn");
		_noProjectsLabel = GetNode<Label>("%NoProjectsLabel");
		_backToMenuBtn = GetNode<Button>("%BackToMenuBtn");
		
		// Networking
		_shareToggle = GetNode<Button>("%ShareToggle");
		_findSharesBtn = GetNode<Button>("%FindSharesBtn");
		_pinLabel = GetNode<Label>("%PinLabel");
		// Parented here so both networking nodes enter the scene tree together with this screen.
		_shareServer = new ClassificationShareServer();
		_shareClient = new ClassificationShareClient();
		AddChild(_shareServer);
		AddChild(_shareClient);
		
		// Get references - Workspace
		_backToProjectsBtn = GetNode<Button>("%BackToProjectsBtn");
		_projectTitle = GetNode<Label>("%ProjectTitle");
		_statusIndicator = GetNode<Label>("%StatusIndicator");
		
		// Live camera feed
		_cameraFeed = GetNode<TextureRect>("%CameraFeed");
		_inferenceLabel = GetNode<Label>("%InferenceLabel");
		_confidenceBar = GetNode<ProgressBar>("%ConfidenceBar");
		
		// Class management
		_classContainer = GetNode<VBoxContainer>("%ClassContainer");
		_addClassBtn = GetNode<Button>("%AddClassBtn");
		
		// Training
		_trainingStatusLabel = GetNode<Label>("%TrainingStatusLabel");
		_trainButton = GetNode<Button>("%TrainButton");
		_runToggle = GetNode<Button>("%RunToggle");
		_deleteProjectBtn = GetNode<Button>("%DeleteProjectBtn");
		// These two are only wired up and not stored, since their handlers read the target class
		// from the dropdown.
		var clearSamplesBtn = GetNode<Button>("%ClearSamplesBtn");
		var deleteClassBtn = GetNode<Button>("%DeleteClassBtn");
		
		// Connect signals
		_createProjectBtn.Pressed += OnCreateProjectPressed;
		_backToMenuBtn.Pressed += OnBackToMenuPressed;
		_backToProjectsBtn.Pressed += OnBackToProjectsPressed;
		_addClassBtn.Pressed += OnAddClassPressed;
		_trainButton.Pressed += OnTrainPressed;
		_runToggle.Toggled += OnRunToggled;
		_deleteProjectBtn.Pressed += OnDeleteProjectPressed;
		clearSamplesBtn.Pressed += OnClearSamplesPressed;
		deleteClassBtn.Pressed += OnDeleteClassPressed;
		

		// Selection capture workflow
		_selectedLabel = GetNode<Label>("%SelectedLabel");
		_captureSelectedBtn = GetNode<Button>("%CaptureSelectedBtn");
		_classOptionBtn = GetNode<OptionButton>("%ClassOptionBtn");
		_epochsSpinBox = GetNode<SpinBox>("%EpochsSpinBox");
		_lrSpinBox = GetNode<SpinBox>("%LRSpinBox");

		_captureSelectedBtn.Pressed += OnCaptureSelectedPressed;

		var resetModelBtn = GetNode<Button>("%ResetModelBtn");
		resetModelBtn.Pressed += OnResetModelPressed;

		_shareToggle.Toggled += OnShareToggled;
		_findSharesBtn.Pressed += OnFindSharesPressed;
		// Discovery results and download progress arrive through C# events raised by the client.
		_shareClient.OnServersUpdated += OnServersDiscovered;
		_shareClient.OnDownloadProgress += OnDownloadProgress;

		// Ensure data directory exists
		DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(_projectsBasePath));
		
		// Show project selection by default
		ShowProjectSelectionView();
	}
	
	/// <summary>
	/// Returning here always stops live inference and rebuilds the project cards, so counts and
	/// model badges reflect disk changes such as a deletion or a download.
	/// </summary>
	private void ShowProjectSelectionView()
	{
		_currentView = ViewState.ProjectSelection;
		_projectSelectionView.Visible = true;
		_workspaceView.Visible = false;
		
		// Turn off inference if running
		if (_isInferring)
		{
			_isInferring = false;
			// Changing ButtonPressed emits Toggled, so OnRunToggled also runs and resets the
			// button text, label and confidence bar.
			_runToggle.ButtonPressed = false;
		}
		
		PopulateProjectList();
	}
	
	/// <summary>
	/// Order matters here: LoadProjectData fixes the order of _classNames before
	/// RefreshClassDropdown builds items from it, because dropdown indices are read back as indices
	/// into _classNames.
	/// </summary>
	private void ShowWorkspaceView(string projectName)
	{
		_projectName = projectName;
		_projectPath = _projectsBasePath + "/" + _projectName;
		_currentView = ViewState.Workspace;
		_projectSelectionView.Visible = false;
		_workspaceView.Visible = true;
		
		// Update title
		_projectTitle.Text = "📁 " + _projectName;
		
		// Setup camera viewport
		SetupCameraViewport();
		
		// Load existing project data
		LoadProjectData();
		
		// Try to load trained model
		LoadModel();

		// Reset selection state
		_selectedClassName = "";
		_selectedLabel.Text = "Selected: (tap a class above)";
		_captureSelectedBtn.Text = "📷 Capture Photo";
		// A newly opened project has no selection, so capture stays disabled until a class row is
		// tapped.
		_captureSelectedBtn.Disabled = true;

		// Populate the selection dropdown
		RefreshClassDropdown();
		
		UpdateStatusLabel();
		UpdateStatusIndicator();
	}
	
	/// <summary>
	/// Each non-hidden subfolder of the base path is one project; old cards are QueueFree'd, so
	/// they vanish at the end of the frame while the new ones are already added.
	/// </summary>
	private void PopulateProjectList()
	{
		// Clear existing children
		foreach (var child in _projectsGrid.GetChildren())
			child.QueueFree();
		
		// Get list of project directories
		var projectDirs = new List<string>();
		var dir = DirAccess.Open(_projectsBasePath);
		if (dir != null)
		{
			dir.ListDirBegin();
			string folderName = dir.GetNext();
			while (!string.IsNullOrEmpty(folderName))
			{
				// Skipping names that start with a dot drops "." and ".." as well as hidden
				// folders.
				if (dir.CurrentIsDir() && !folderName.StartsWith("."))
				{
					projectDirs.Add(folderName);
				}
				folderName = dir.GetNext();
			}
			dir.ListDirEnd();
		}
		
		// Show/hide empty label
		_noProjectsLabel.Visible = projectDirs.Count == 0;
		
		// Create cards for each project
		foreach (var projectName in projectDirs.OrderBy(p => p))
		{
			CreateProjectCard(projectName);
		}
		UpdateGridColumns();
	}

	/// <summary>
	/// Fits as many 280-pixel columns as the viewport allows after 80 pixels of padding, with at
	/// least one: width 1000 gives (1000-80)/280 = 3.28, so 3 columns; width 300 gives 0, raised to
	/// 1.
	/// </summary>
	private void UpdateGridColumns()
	{
		float width = GetViewportRect().Size.X;
		int cardWidth = 280;
		int cols = Math.Max(1, (int)((width - 80) / cardWidth));
		_projectsGrid.Columns = cols;
	}
	
	/// <summary>
	/// Builds one styled card for a project; its counts come from a fresh disk scan through
	/// GetProjectStats.
	/// </summary>
	private void CreateProjectCard(string projectName)
	{
		var card = new PanelContainer();
		card.CustomMinimumSize = new Vector2(260, 140);
		
		var styleBox = new StyleBoxFlat
		{
			BgColor = _cardBgColor,
			BorderWidthLeft = 1,
			BorderWidthTop = 1,
			BorderWidthRight = 1,
			BorderWidthBottom = 1,
			BorderColor = _cardBorderColor,
			CornerRadiusTopLeft = 12,
			CornerRadiusTopRight = 12,
			CornerRadiusBottomLeft = 12,
			CornerRadiusBottomRight = 12,
			ShadowColor = new Color(0, 0, 0, 0.2f),
			ShadowSize = 3,
			ShadowOffset = new Vector2(0, 2)
		};
		card.AddThemeStyleboxOverride("panel", styleBox);
		
		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_left", 20);
		margin.AddThemeConstantOverride("margin_top", 15);
		margin.AddThemeConstantOverride("margin_right", 20);
		margin.AddThemeConstantOverride("margin_bottom", 15);
		card.AddChild(margin);
		
		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 10);
		margin.AddChild(vbox);
		
		// Project name
		var nameLabel = new Label
		{
			Text = "📂 " + projectName,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		nameLabel.AddThemeFontSizeOverride("font_size", 18);
		nameLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 1.0f));
		vbox.AddChild(nameLabel);
		
		// Get project info
		var stats = GetProjectStats(projectName);
		
		// Stats
		var statsLabel = new Label
		{
			Text = $"{stats.classCount} classes • {stats.sampleCount} samples"
		};
		statsLabel.AddThemeFontSizeOverride("font_size", 13);
		statsLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.7f));
		vbox.AddChild(statsLabel);
		
		// Model status
		string modelStatus = stats.hasModel ? "✓ Model trained" : "○ No model";
		var modelColor = stats.hasModel ? new Color(0.5f, 0.8f, 0.5f) : new Color(0.5f, 0.5f, 0.55f);
		var modelLabel = new Label
		{
			Text = modelStatus
		};
		modelLabel.AddThemeFontSizeOverride("font_size", 12);
		modelLabel.AddThemeColorOverride("font_color", modelColor);
		vbox.AddChild(modelLabel);

		// Spacer before button
		var spacer = new Control
		{
			SizeFlagsVertical = SizeFlags.ExpandFill
		};
		vbox.AddChild(spacer);

		// Open button
		var openBtn = new Button
		{
			Text = "Open →",
			SizeFlagsHorizontal = SizeFlags.ShrinkEnd
		};
		openBtn.AddThemeFontSizeOverride("font_size", 14);
		// Each lambda captures its own projectName, so every card's button opens its own project.
		openBtn.Pressed += () => ShowWorkspaceView(projectName);
		vbox.AddChild(openBtn);
		
		_projectsGrid.AddChild(card);
	}
	
	/// <summary>
	/// Counts non-hidden subfolders as classes and the .png files directly inside them as samples;
	/// for example folders cats (3 PNGs) and dogs (2 PNGs) plus model.json at the root return (2,
	/// 5, true).
	/// </summary>
	private (int classCount, int sampleCount, bool hasModel) GetProjectStats(string projectName)
	{
		string projectPath = _projectsBasePath + "/" + projectName;
		int classes = 0;
		int samples = 0;
		bool hasModel = false;
		
		var dir = DirAccess.Open(projectPath);
		if (dir != null)
		{
			dir.ListDirBegin();
			string item = dir.GetNext();
			while (!string.IsNullOrEmpty(item))
			{
				if (dir.CurrentIsDir() && !item.StartsWith("."))
				{
					classes++;
					var classDir = DirAccess.Open(projectPath + "/" + item);
					if (classDir != null)
					{
						classDir.ListDirBegin();
						string file = classDir.GetNext();
						while (!string.IsNullOrEmpty(file))
						{
							if (!classDir.CurrentIsDir() && file.EndsWith(".png"))
								samples++;
							file = classDir.GetNext();
						}
						classDir.ListDirEnd();
					}
				}
				else if (item == "model.json")
				{
					hasModel = true;
				}
				item = dir.GetNext();
			}
			dir.ListDirEnd();
		}
		
		return (classes, samples, hasModel);
	}
	
	/// <summary>
	/// The dialog is freed on both Confirmed and Canceled. The name is trimmed, spaces become
	/// underscores and it is lowercased, so " My Cats" becomes "my_cats"; an empty result creates
	/// nothing, and an existing name just redraws the list.
	/// </summary>
	private void OnCreateProjectPressed()
	{
		// Use a dialog to enter project name
		var dialog = new AcceptDialog();
		dialog.Title = "Create New Project";
		
		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 10);
		dialog.AddChild(vbox);
		
		var label = new Label { Text = "Project Name:" };
		vbox.AddChild(label);
		
		var input = new LineEdit { PlaceholderText = "my_classifier" };
		input.CustomMinimumSize = new Vector2(250, 0);
		vbox.AddChild(input);
		
		dialog.Confirmed += () =>
		{
			string name = input.Text.Trim().Replace(" ", "_").ToLower();
			if (!string.IsNullOrEmpty(name))
			{
				string projectDir = _projectsBasePath + "/" + name;
				DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(projectDir));
				PopulateProjectList();
				GD.Print($"[Classification] Created project: {name}");
			}
			dialog.QueueFree();
		};
		
		dialog.Canceled += () => dialog.QueueFree();
		AddChild(dialog);
		dialog.PopupCentered(new Vector2I(320, 120));
		// Focus goes to the field so the name can be typed at once.
		input.GrabFocus();
	}
	
	private void SetupCameraViewport()
	{
		// Enable CameraServer monitoring
		CameraServer.MonitoringFeeds = true;
		
		// Connect to feed added signal if not already connected
		if (!CameraServer.Singleton.IsConnected("camera_feed_added", Callable.From<long>(OnCameraFeedAdded)))
		{
			// The IsConnected check keeps repeated workspace openings from connecting the same
			// handler twice.
			CameraServer.Singleton.Connect("camera_feed_added", Callable.From<long>(OnCameraFeedAdded));
		}
		
		// Check for camera feeds
		int feedCount = CameraServer.GetFeedCount();
		GD.Print($"[Classification] CameraServer has {feedCount} camera feeds");
		
		// Only the first feed is ever used.
		if (feedCount > 0)
		{
			// Use first available feed
			var feed = CameraServer.GetFeed(0);
			if (feed != null)
			{
				// Skip if this feed is already shown
				if (_cameraFeed.Texture is CameraTexture existing && existing.CameraFeedId == feed.GetId())
				{
					// Reconfiguring a feed that is already shown is skipped, so reopening a
					// project does not stop and restart the camera.
					GD.Print("[Classification] Camera already set up, skipping");
					return;
				}

				GD.Print($"[Classification] Found camera: {feed.GetName()}");
				
				// Stop feed to apply changes
				if (feed.IsActive())
					feed.SetActive(false);
				
				// Get and set camera format
				var formats = feed.GetFormats();
				// Picks the first format whose pixel_format is YUYV, NV12 or RGBA, else index 0:
				// formats [MJPG, YUYV, RGBA] select index 1, and [MJPG] alone selects 0.
				if (formats.Count > 0)
				{
					int best = 0;
					for (int i = 0; i < formats.Count; i++)
					{
						var fmt = formats[i].AsGodotDictionary();
						string pixelFormat = fmt.ContainsKey("pixel_format") ? fmt["pixel_format"].AsString() : "";
						if (pixelFormat == "YUYV" || pixelFormat == "NV12" || pixelFormat == "RGBA")
						{
							best = i;
							break;
						}
					}
					var format = formats[best].AsGodotDictionary();
					feed.SetFormat(best, format);
				}
				
				// Restarted only after the format has been applied.
				feed.SetActive(true);
				
				// Create CameraTexture for the UI TextureRect
				var cameraTexture = new CameraTexture
				{
					CameraFeedId = feed.GetId(),
					WhichFeed = CameraServer.FeedImage.RgbaImage
				};
				// RgbaImage asks for the feed's RGBA image, which both the TextureRect and
				// GetCurrentFrame read from this texture.
				_cameraFeed.Texture = cameraTexture;
				_inferenceLabel.Text = "📷 Camera: " + feed.GetName();
				return;
			}
		}

		// No camera - use viewport capture as fallback
		GD.Print("[Classification] No webcam found, using viewport capture");
		// The gradient set below also acts as a marker: OnCameraFeedAdded only reacts while the
		// feed rect still shows a GradientTexture2D.
		_cameraViewport = null; // We'll use viewport texture instead
		
		// Create placeholder texture
		var gradient = new Gradient();
		gradient.SetColor(0, new Color(0.1f, 0.1f, 0.1f));
		gradient.SetColor(1, new Color(0.2f, 0.2f, 0.2f));
		var gradientTexture = new GradientTexture2D
		{
			Width = 64,
			Height = 64,
			Gradient = gradient,
			Fill = GradientTexture2D.FillEnum.Square
		};
		_cameraFeed.Texture = gradientTexture;
		_inferenceLabel.Text = "No Camera - Using Game Viewport";
	}
	
/// <summary>
/// Handles the camera_feed_added signal; setup is deferred with CallDeferred so it runs at idle
/// time rather than inside the signal callback.
/// </summary>
private void OnCameraFeedAdded(long feedId)
	{
		GD.Print($"[Classification] Camera feed added: {feedId}");
		
		// Hot-plug: if we don't have a camera texture and this is first feed, use it
		if (_cameraViewport == null && _cameraFeed.Texture is GradientTexture2D)
		{
			CallDeferred(nameof(SetupCameraViewport));
		}
	}
	
	/// <summary>
	/// Returns the feed texture's image when it has a nonzero width, otherwise a crop of the game
	/// viewport, otherwise null.
	/// </summary>
	private Image GetCurrentFrame()
	{
		var tex = _cameraFeed.Texture;
		if (tex != null)
		{
			var img = tex.GetImage();
			if (img != null && img.GetWidth() > 0)
				return img;
		}
		
		// Fallback: capture from viewport
		var viewport = GetViewport();
		if (viewport != null)
		{
			var viewportTex = viewport.GetTexture();
			if (viewportTex != null)
			{
				var fullImg = viewportTex.GetImage();
				if (fullImg != null)
				{
					// Crop to camera feed rect
					var rect = _cameraFeed.GetGlobalRect();
					int x = (int)rect.Position.X;
					int y = (int)rect.Position.Y;
					int w = Mathf.Min((int)rect.Size.X, fullImg.GetWidth() - x);
					int h = Mathf.Min((int)rect.Size.Y, fullImg.GetHeight() - y);
					
					// A rect lying off-screen or with zero size gives no crop and ends in null.
					if (w > 0 && h > 0)
						return fullImg.GetRegion(new Rect2I(x, y, w, h));
				}
			}
		}
		
		// Null makes CaptureSnapshot log an error and _Process skip that tick.
		return null;
	}
	
	/// <summary>
	/// Rebuilds class names, sample lists and rows from the project folder, where each non-hidden
	/// subfolder is a class, and ends by adding one row per class in the final order.
	/// </summary>
	private void LoadProjectData()
	{
		_classNames.Clear();
		_classSamples.Clear();
		ClearClassRows();
		
		// Scan folders
		var dir = DirAccess.Open(_projectPath);
		if (dir != null)
		{
			dir.ListDirBegin();
			string folderName = dir.GetNext();
			
			while (!string.IsNullOrEmpty(folderName))
			{
				if (dir.CurrentIsDir() && !folderName.StartsWith("."))
				{
					_classNames.Add(folderName);
					LoadClassSamples(folderName);
				}
				folderName = dir.GetNext();
			}
			dir.ListDirEnd();
		}
		// A trained model's outputs follow classes.json, so the folders are listed in its order
		// (a folder it doesn't name comes last).
		string orderPath = ProjectSettings.GlobalizePath(_projectPath + "/classes.json");
		if (_classNames.Count > 1 && System.IO.File.Exists(orderPath))
		{
			var order = JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(orderPath)) ?? new List<string>();
			// IndexOf returns -1 for a name not in classes.json, and as uint that is 4294967295,
			// so unknown folders sort last; OrderBy is stable, so with order ["dog","cat"] the
			// folders cat, bird, dog become dog, cat, bird.
			_classNames = _classNames.OrderBy(n => (uint)order.IndexOf(n)).ToList();
		}

		// Fallback: if no samples found, load from classes.json (for synced projects)
		if (_classNames.Count == 0)
		{
			// Reached only when no class folders exist, for example a project that holds just
			// model files; every name then gets an empty sample list.
			string classMetaPath = ProjectSettings.GlobalizePath(_projectPath + "/classes.json");
			if (System.IO.File.Exists(classMetaPath))
			{
				try
				{
					string metaJson = System.IO.File.ReadAllText(classMetaPath);
					var savedNames = JsonSerializer.Deserialize<List<string>>(metaJson);
					if (savedNames != null)
					{
						_classNames.AddRange(savedNames);
						foreach (var name in savedNames)
							_classSamples[name] = new List<string>();
					}
					GD.Print($"[Classification] Loaded {_classNames.Count} classes from classes.json");
				}
				catch (Exception ex)
				{
					GD.PrintErr("[Classification] Failed to load classes.json: " + ex.Message);
				}
			}
		}

		foreach (var className in _classNames)
		{
			AddClassRow(className);
		}
		
		GD.Print($"[Classification] Loaded project: {_projectName} with {_classNames.Count} classes");
	}
	
	private void LoadClassSamples(string className)
	{
		var samples = new List<string>();
		string classPath = _projectPath + "/" + className;
		var classDir = DirAccess.Open(classPath);
		if (classDir != null)
		{
			classDir.ListDirBegin();
			string file = classDir.GetNext();
			while (!string.IsNullOrEmpty(file))
			{
				if (!classDir.CurrentIsDir() && file.EndsWith(".png"))
				{
					samples.Add(classPath + "/" + file);
				}
				file = classDir.GetNext();
			}
			classDir.ListDirEnd();
		}
		// Assigned even when the folder cannot be opened, so every scanned class ends up with a
		// list, possibly empty.
		_classSamples[className] = samples;
	}
	
	/// <summary>
	/// QueueFree deletes the nodes later, but the list is cleared now, so SelectClass and
	/// UpdateClassRowSelection only ever touch the current rows.
	/// </summary>
	private void ClearClassRows()
	{
		foreach (var row in _classRows)
		{
			row.QueueFree();
		}
		_classRows.Clear();
	}
	
	/// <summary>
	/// Builds a Button, HBoxContainer, ColorRect nesting that UpdateClassRowSelection walks; the
	/// class name is stored as row metadata so SelectClass can match rows without reading labels.
	/// </summary>
	private void AddClassRow(string className)
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 10);
		row.SetMeta("class_name", className);
		
		// Class name and color indicator as an informational row/card
		var infoBtn = new Button();
		infoBtn.Flat = true;
		infoBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		infoBtn.FocusMode = Control.FocusModeEnum.None;

		var infoHBox = new HBoxContainer();
		infoHBox.AddThemeConstantOverride("separation", 10);
		infoHBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		
		// Color swatch
		var colorRect = new ColorRect
		{
			CustomMinimumSize = new Vector2(4, 0),
			Color = GetClassColor(_classNames.IndexOf(className))
		};
		// This metadata tag is how UpdateClassRowSelection tells the swatch apart from other
		// children.
		colorRect.SetMeta("color_rect", true);
		infoHBox.AddChild(colorRect);
		
		// Class name label
		var nameLabel = new Label
		{
			Text = className,
			SizeFlagsHorizontal = SizeFlags.ExpandFill
		};
		nameLabel.AddThemeFontSizeOverride("font_size", 14);
		nameLabel.AddThemeColorOverride("font_color", new Color(0.9f, 0.9f, 0.95f));
		infoHBox.AddChild(nameLabel);
		
		// Sample count
		var countLabel = new Label
		{
			Text = $"({GetSampleCount(className)})"
		};
		countLabel.AddThemeFontSizeOverride("font_size", 12);
		countLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.65f));
		countLabel.SetMeta("count_label", true);
		infoHBox.AddChild(countLabel);

		infoBtn.AddChild(infoHBox);
		row.AddChild(infoBtn);
		
		// Capture button
		var captureBtn = new Button { Text = "📷" };
		captureBtn.TooltipText = "Capture sample for this class";
		// Each row's lambda captures its own className, so the camera button always captures for
		// that row.
		captureBtn.Pressed += () => CaptureSnapshot(className);
		row.AddChild(captureBtn);

		// Tapping the row body selects the class, which enables the larger capture button.
		infoBtn.Pressed += () => SelectClass(className);
		
		_classContainer.AddChild(row);
		_classRows.Add(row);
		
		// Highlight if this is the selected class
		if (className == _selectedClassName)
			UpdateClassRowSelection(row, true);
	}
	
	/// <summary>
	/// Stores the selection, updates the label and capture button, and restyles every row so only
	/// the matching one is highlighted.
	/// </summary>
	private void SelectClass(string className)
	{
		// Update selection
		_selectedClassName = className;
		GD.Print("[Classification] Selected class: " + className);
		int count = GetSampleCount(className);
		_selectedLabel.Text = $"Selected: {className} ({count} samples)";
		_captureSelectedBtn.Text = "📷 Capture for '" + className + "'";
		_captureSelectedBtn.Disabled = false;
		
		// Update visual highlighting for all rows
		foreach (var row in _classRows)
		{
			// The name comes from the metadata set in AddClassRow.
			string rowClass = row.GetMeta("class_name").AsString();
			UpdateClassRowSelection(row, rowClass == className);
		}
	}
	
	/// <summary>
	/// CaptureSnapshot adds to the sample list when it succeeds, so the count read afterwards
	/// includes the new photo.
	/// </summary>
	private void OnCaptureSelectedPressed()
	{
		if (string.IsNullOrEmpty(_selectedClassName)) return;
		CaptureSnapshot(_selectedClassName);
		int count = GetSampleCount(_selectedClassName);
		_selectedLabel.Text = $"Selected: {_selectedClassName} ({count} samples)";
	}

	/// <summary>
	/// Selected rows get an 8-pixel swatch and a tinted background; unselected rows go back to a
	/// 4-pixel swatch and the theme's normal style.
	/// </summary>
	private void UpdateClassRowSelection(HBoxContainer row, bool selected)
	{
		// Find the color rect and make it thicker/highlight the row
		foreach (var child in row.GetChildren())
		{
			if (child is Button btn)
			{
				foreach (var subChild in btn.GetChildren())
				{
					if (subChild is HBoxContainer hbox)
					{
						foreach (var subChild2 in hbox.GetChildren())
						{
							if (subChild2 is ColorRect rect && subChild2.HasMeta("color_rect"))
							{
								rect.CustomMinimumSize = selected ? new Vector2(8, 0) : new Vector2(4, 0);
							}
						}
					}
				}
				// Update button style
				if (selected)
					btn.AddThemeStyleboxOverride("normal", CreateSelectedStylebox());
				else
					btn.RemoveThemeStyleboxOverride("normal");
			}
		}
	}
	
	/// <summary>
	/// A new style box is built per call, so each selected row gets its own instance.
	/// </summary>
	private StyleBoxFlat CreateSelectedStylebox()
	{
		var style = new StyleBoxFlat();
		style.BgColor = new Color(0.25f, 0.3f, 0.4f, 0.5f);
		style.SetCornerRadiusAll(4);
		return style;
	}
	
	/// <summary>
	/// Multiplying by 0.618 and keeping the fraction spreads hues apart: index 0 gives 0.0, 1 gives
	/// 0.618, 2 gives 0.236 and 3 gives 0.854.
	/// </summary>
	private Color GetClassColor(int index)
	{
		// Generate distinct colors using golden ratio
		float hue = (index * 0.618f) % 1.0f;
		return Color.FromHsv(hue, 0.6f, 0.8f);
	}
	
	/// <summary>
	/// A class with no entry counts as zero samples rather than throwing.
	/// </summary>
	private int GetSampleCount(string className)
	{
		return _classSamples.TryGetValue(className, out var samples) ? samples.Count : 0;
	}
	
	/// <summary>
	/// Class names get the same trim, underscore and lowercase treatment as project names, so "Cat"
	/// is rejected when "cat" already exists, and an empty name is ignored.
	/// </summary>
	private void OnAddClassPressed()
	{
		var dialog = new AcceptDialog();
		dialog.Title = "Add New Class";
		
		var input = new LineEdit { PlaceholderText = "Enter class name" };
		input.CustomMinimumSize = new Vector2(250, 0);
		dialog.AddChild(input);
		
		dialog.Confirmed += () =>
		{
			string name = input.Text.Trim().Replace(" ", "_").ToLower();
			if (!string.IsNullOrEmpty(name) && !_classNames.Contains(name))
			{
				string classDir = _projectPath + "/" + name;
				DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(classDir));
				_classNames.Add(name);
				_classSamples[name] = new List<string>();
				AddClassRow(name);
				RefreshClassDropdown();
				UpdateStatusLabel();
			}
			dialog.QueueFree();
		};
		
		dialog.Canceled += () => dialog.QueueFree();
		AddChild(dialog);
		dialog.PopupCentered(new Vector2I(300, 100));
		input.GrabFocus();
	}
	
	/// <summary>
	/// Removes the folder with all its samples, then drops the class from the list, so later
	/// classes shift down one index and their swatch colors change when rows are rebuilt; the
	/// caller refreshes the dropdown.
	/// </summary>
	private void DeleteClass(string className)
	{
		string path = ProjectSettings.GlobalizePath(_projectPath + "/" + className);
		if (System.IO.Directory.Exists(path))
			System.IO.Directory.Delete(path, true);

		_classNames.Remove(className);
		_classSamples.Remove(className);

		if (_selectedClassName == className)
			_selectedClassName = "";

		ClearClassRows();
		foreach (var name in _classNames)
			AddClassRow(name);

		UpdateStatusLabel();
	}
	
	/// <summary>
	/// The target is the dropdown's class, not the tapped row.
	/// </summary>
	private void OnDeleteClassPressed()
	{
		string className = GetSelectedSettingsClass();
		if (string.IsNullOrEmpty(className))
		{
			GD.Print("[Classification] No class selected in dropdown.");
			return;
		}
		DeleteClass(className);
		RefreshClassDropdown();
		GD.Print("[Classification] Deleted class: " + className);
	}

	private void OnClearSamplesPressed()
	{
		string className = GetSelectedSettingsClass();
		if (string.IsNullOrEmpty(className))
		{
			GD.Print("[Classification] No class selected in dropdown.");
			return;
		}
		ClearSamples(className);
		RefreshClassDropdown();
	}

	/// <summary>
	/// Ignored while training. Deleting model.json leaves classes.json in place; the network in
	/// memory is only considered unready until the next training run.
	/// </summary>
	private void OnResetModelPressed()
	{
		if (_isTraining) return;
		// Delete saved model file
		string modelPath = ProjectSettings.GlobalizePath(_projectPath + "/model.json");
		if (System.IO.File.Exists(modelPath))
		{
			try { System.IO.File.Delete(modelPath); } catch { }
			GD.Print("[Classification] Deleted model: " + modelPath);
		}
		_modelReady = false;
		_trainingSteps = 0;
		// Reset learning rate to the configured value for fresh training
		_learningRate = (float)_lrSpinBox.Value;
		if (_stepState != 0)
		{
			LoomInterop.Loom.LoomFreeStepState(_stepState);
			_stepState = 0;
		}
		UpdateStatusLabel();
		UpdateStatusIndicator();
		GD.Print("[Classification] Model reset! Ready for fresh training.");
	}

	/// <summary>
	/// Works because RefreshClassDropdown adds one item per class in _classNames order; Selected is
	/// -1 when nothing is chosen, which falls through to an empty string.
	/// </summary>
	private string GetSelectedSettingsClass()
	{
		if (_classOptionBtn.ItemCount == 0) return "";
		int idx = _classOptionBtn.Selected;
		if (idx >= 0 && idx < _classNames.Count) return _classNames[idx];
		return "";
	}

	/// <summary>
	/// Rebuilds every item; the counts shown are those in memory at call time.
	/// </summary>
	private void RefreshClassDropdown()
	{
		_classOptionBtn.Clear();
		foreach (var name in _classNames)
		{
			int c = GetSampleCount(name);
			_classOptionBtn.AddItem($"{name} ({c} samples)", -1);
		}
	}
	
	/// <summary>
	/// Deletes only the top-level .png files, ignoring any file that fails to delete, and empties
	/// the list in memory whatever happened on disk.
	/// </summary>
	private void ClearSamples(string className)
	{
		string path = ProjectSettings.GlobalizePath(_projectPath + "/" + className);
		if (System.IO.Directory.Exists(path))
		{
			foreach (var file in System.IO.Directory.GetFiles(path, "*.png"))
			{
				try { System.IO.File.Delete(file); } catch { }
			}
		}
		
		if (_classSamples.ContainsKey(className))
			_classSamples[className].Clear();
		
		// Refresh count display
		ClearClassRows();
		foreach (var name in _classNames)
			AddClassRow(name);
		
		UpdateStatusLabel();
		GD.Print($"[Classification] Cleared all samples for class: {className}");
	}

	/// <summary>
	/// Grabs a frame, converts it to grayscale pixels and back to an image, saves it as a PNG named
	/// by local time to the millisecond, records the path and rebuilds the rows.
	/// </summary>
	private void CaptureSnapshot(string className)
	{
		// Get the current camera frame
		var frame = GetCurrentFrame();
		if (frame == null)
		{
			GD.PrintErr("[Classification] Failed to capture frame!");
			return;
		}
		
		// Process to 64x64 grayscale
		var pixels = ClassificationTraining_v0_0_1.ImageToGrayscale(frame);
		var processed = ClassificationTraining_v0_0_1.GrayscaleToImage(pixels);
		
		// Save to class folder
		string classPath = _projectPath + "/" + className;
		// The folder is created again in case it was removed since the class was added.
		DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(classPath));
		
		string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
		string filename = $"{timestamp}.png";
		string savePath = classPath + "/" + filename;
		
		string globalPath = ProjectSettings.GlobalizePath(savePath);
		processed.SavePng(globalPath);
		
		// Track in samples
		if (!_classSamples.ContainsKey(className))
			_classSamples[className] = new List<string>();
		_classSamples[className].Add(savePath);
		
		// Refresh UI
		ClearClassRows();
		foreach (var name in _classNames)
			AddClassRow(name);
		UpdateStatusLabel();
		
		GD.Print($"[Classification] Captured snapshot for '{className}': {savePath}");
	}
	
	/// <summary>
	/// Needs two or more classes and two or more samples in total; the total spans all classes, so
	/// two samples in one class and none in the other still passes.
	/// </summary>
	private void OnTrainPressed()
	{
		if (_isTraining) return;
		
		// Check we have at least 2 classes with samples
		if (_classNames.Count < 2)
		{
			GD.PrintErr("[Classification] Need at least 2 classes to train!");
			return;
		}
		
		int totalSamples = _classSamples.Values.Sum(s => s.Count);
		if (totalSamples < 2)
		{
			GD.PrintErr("[Classification] Need at least 2 samples to train!");
			return;
		}
		
		StartTraining();
	}
	
	/// <summary>
	/// async void so the button handler returns at once; the heavy loop runs inside Task.Run, and
	/// its UI updates go through CallDeferred.
	/// </summary>
	private async void StartTraining()
	{
		_isTraining = true;
		if (_isInferring)
		{
			_isInferring = false;
			_runToggle.ButtonPressed = false;
		}
		_trainButton.Disabled = true;
		_runToggle.Disabled = true;
		_inferenceLabel.Text = "Training...";
		UpdateStatusIndicator();
		
		try
		{
			// Fixed before any network is built, so target width and output count match the class
			// list at the start.
			_numClasses = _classNames.Count;
			var config = ClassificationTraining_v0_0_1.GetNetworkConfig(_numClasses);
			
			string configJson = JsonSerializer.Serialize(config);
			string modelPath = ProjectSettings.GlobalizePath(_projectPath + "/model.json");
			string classPath = ProjectSettings.GlobalizePath(_projectPath + "/classes.json");
			
			// Check if we have an existing model to continue from
			bool continueTraining = false;
			// Continuing needs both files and an equal class count; names are not compared, so
			// renaming a class while keeping the count still continues from the old weights.
			if (System.IO.File.Exists(modelPath) && System.IO.File.Exists(classPath))
			{
				// Check if class count matches
				try
				{
					string savedClassJson = System.IO.File.ReadAllText(classPath);
					var savedClasses = JsonSerializer.Deserialize<List<string>>(savedClassJson);
					if (savedClasses != null && savedClasses.Count == _numClasses)
					{
						GD.Print("[Classification] Found existing model, continuing training...");
						
						// Create network
						string result = LoomInterop.Loom.CreateLoomNetwork(configJson);
						// Loom replies with JSON, and an "error" property marks failure.
						using var doc = JsonDocument.Parse(result);
						if (doc.RootElement.TryGetProperty("error", out var err))
						{
							GD.PrintErr($"[Classification] Network creation failed: {err.GetString()}");
							_isTraining = false;
							_trainButton.Disabled = false;
							_runToggle.Disabled = false;
							// Returning inside try still runs finally, which clears the flag again
							// and also refreshes the status labels.
							return;
						}
						
						// Load saved weights into loomNetwork
						string modelJson = System.IO.File.ReadAllText(modelPath);
						string modelId = "classification_" + _projectName;
						// The id matches the one SaveModel and LoadModel build from the project
						// name, so saved weights map to the same model.
						LoomInterop.Loom.LoomLoadModel(modelJson, modelId);
						
						continueTraining = true;
						GD.Print("[Classification] Loaded existing model weights for continued training");
					}
					else
					{
						GD.Print($"[Classification] Class count changed ({savedClasses?.Count} -> {_numClasses}), creating new model");
					}
				}
				catch (Exception ex)
				{
					GD.Print($"[Classification] Could not load existing model: {ex.Message}, creating new one");
				}
			}
			
			// If not continuing, create new network
			if (!continueTraining)
			{
				GD.Print($"[Classification] Creating new network: {configJson}");
				string result = LoomInterop.Loom.CreateLoomNetwork(configJson);
				GD.Print($"[Classification] Loom response: {result}");
				using var doc = JsonDocument.Parse(result);
				if (doc.RootElement.TryGetProperty("error", out var err))
				{
					GD.PrintErr($"[Classification] Network creation failed: {err.GetString()}");
					_isTraining = false;
					_trainButton.Disabled = false;
					_runToggle.Disabled = false;
					return;
				}
			}
			
			// Step 2: Initialize step state
			if (_stepState != 0)
				LoomInterop.Loom.LoomFreeStepState(_stepState);
			// Any earlier handle is freed first and a fresh one is made for this run.
			_stepState = LoomInterop.Loom.LoomInitStepState(4096);
			
			// Step 3: Load all samples
			var trainingSamples = new List<(float[] input, int className)>();
			// The label for each sample is the class's index i in _classNames, the same order
			// SaveModel later writes to classes.json.
			for (int i = 0; i < _classNames.Count; i++)
			{
				string className = _classNames[i];
				if (!_classSamples.TryGetValue(className, out var samples))
					continue;
				
				foreach (var samplePath in samples)
				{
					string globalPath = ProjectSettings.GlobalizePath(samplePath);
					// Files that fail to load are skipped rather than stopping training.
					var image = Image.LoadFromFile(globalPath);
					if (image != null)
					{
						var pixels = ClassificationTraining_v0_0_1.ImageToGrayscale(image);
						trainingSamples.Add((pixels, i));
					}
				}
			}
			
			// Reached when every listed file failed to load.
			if (trainingSamples.Count == 0)
			{
				GD.PrintErr("[Classification] No valid training samples found!");
				_isTraining = false;
				_trainButton.Disabled = false;
				_runToggle.Disabled = false;
				return;
			}
			
			GD.Print($"[Classification] Training on {trainingSamples.Count} samples across {_numClasses} classes");
			
			// Training hyperparameters
			float startLR = (float)_lrSpinBox.Value;
			int epochs = (int)_epochsSpinBox.Value;
			_learningRate = startLR;
			_trainingSteps = 0;
			// One generator is used for every epoch's shuffle.
			var rng = new Random();
			
			GD.Print($"[Classification] Using LR: {startLR}, Epochs: {epochs}");
			
			// Training loop using Loom step API (backprop actually runs here)
			await Task.Run(() =>
			{
				// Step 4: Train for multiple iterations
				for (int epoch = 0; epoch < epochs; epoch++)
				{
					// Shuffle samples
					ClassificationTraining_v0_0_1.ShuffleSamples(trainingSamples, rng);
					
					// Summed over every step of the epoch and averaged below for the progress
					// display.
					float epochLoss = 0;
					
					// Train each sample through step API
					foreach (var (input, className) in trainingSamples)
					{
						// Do multiple training steps per sample for better learning
						int stepsPerSample = 10;
						// Every sample gets ten consecutive update steps, so 30 samples make 300
						// steps per epoch.
						for (int s = 0; s < stepsPerSample; s++)
						{
							// Forward pass
							LoomInterop.Loom.LoomSetInput(_stepState, input);
							LoomInterop.Loom.LoomStepForward(_stepState);
							float[] output = LoomInterop.Loom.LoomGetOutput(_stepState);
							
							// Compute target and gradient
							float[] target = ClassificationTraining_v0_0_1.OneHot(className, _numClasses);
							// Item1 is the loss and Item2 the gradient fed to the backward pass.
							var result = ClassificationTraining_v0_0_1.ComputeLossAndGradient(output, target);
							float loss = result.Item1;
							float[] grad = result.Item2;
							
							// Clip gradient to prevent explosion
							ClassificationTraining_v0_0_1.ClipGradient(grad, 5.0f);
							
							// Backward pass
							LoomInterop.Loom.LoomStepBackward(_stepState, grad);
							
							// Apply gradients
							LoomInterop.Loom.LoomApplyGradients(_learningRate);
							
							epochLoss += loss;
							// The rate decays by 0.9995 after every step, floored at 0.0001:
							// starting at 0.01 it is about 0.01 × 0.6065 = 0.0061 after 1000
							// steps.
							_trainingSteps++;
							
							// Decay - very slow to maintain fine-tuning at end
							_learningRate = MathF.Max(0.0001f, _learningRate * 0.9995f);
						}
					}
					
					// Update UI
					float avgLoss = epochLoss / (trainingSamples.Count * 10); // per-sample average
					// Integer percent of epochs done: finishing epoch index 0 of 20 gives 1 × 100
					// / 20 = 5.
					int progress = (int)((epoch + 1) * 100f / epochs);
					// The progress call is sent through CallDeferred so the labels change on the
					// main thread, not on the worker thread running this loop.
					CallDeferred(nameof(UpdateTrainingProgress), epoch + 1, epochs, avgLoss, progress);
					
					GD.Print($"[Classification] Epoch {epoch + 1}/{epochs} | Loss: {avgLoss:F4} | LR: {_learningRate:F6}");
				}
			});
			
			// Save trained model
			SaveModel();
			// Set after SaveModel returns; SaveModel handles its own write errors.
			_modelReady = true;
			
			GD.Print($"[Classification] Training complete! {_trainingSteps} steps");
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[Classification] Training error: {ex.Message}");
		}
		finally
		{
			// Runs on success, error or early return, so the buttons are always re-enabled.
			_isTraining = false;
			_trainButton.Disabled = false;
			_runToggle.Disabled = false;
			UpdateStatusLabel();
			UpdateStatusIndicator();
		}
	}
	
	/// <summary>
	/// Target of the deferred call from the training loop; shows epoch, loss and percent in three
	/// widgets.
	/// </summary>
	private void UpdateTrainingProgress(int epoch, int totalEpochs, float loss, int progress)
	{
		_inferenceLabel.Text = $"Training: Epoch {epoch}/{totalEpochs} | Loss: {loss:F4}";
		_confidenceBar.Value = progress;
		_trainingStatusLabel.Text = $"Training {progress}% | Loss: {loss:F4}";
	}
	
	/// <summary>
	/// When no model is ready, setting ButtonPressed to false emits Toggled again, so this handler
	/// runs a second time with false, which resets the text and labels before the first call
	/// returns.
	/// </summary>
	private void OnRunToggled(bool pressed)
	{
		_isInferring = pressed;
		
		if (_isInferring)
		{
			if (!_modelReady)
			{
				GD.PrintErr("[Classification] Model not trained yet!");
				_runToggle.ButtonPressed = false;
				_isInferring = false;
				return;
			}
			_runToggle.Text = "⏹ Stop Inference";
		}
		else
		{
			_runToggle.Text = "▶ Start Inference";
			_inferenceLabel.Text = "Inference stopped";
			_confidenceBar.Value = 0;
		}
		
		UpdateStatusIndicator();
	}
	
	/// <summary>
	/// Runs inference only in the workspace with the toggle on, a ready model and a live handle,
	/// and then at most once every 0.5 seconds of accumulated frame time.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_currentView != ViewState.Workspace || !_isInferring || !_modelReady || _stepState == 0)
			return;
		
		_inferenceTimer += delta;
		if (_inferenceTimer < 0.5) return; // Infer slower for readability
		_inferenceTimer = 0;
		
		try
		{
			// Get current camera frame
			var frame = GetCurrentFrame();
			if (frame == null) return;
			
			var pixels = ClassificationTraining_v0_0_1.ImageToGrayscale(frame);
			
			// Initialize step state for inference
			if (_stepState != 0)
				LoomInterop.Loom.LoomFreeStepState(_stepState);
			// Each tick starts from a fresh step state, so nothing from the previous frame carries
			// over.
			_stepState = LoomInterop.Loom.LoomInitStepState(4096);
			
			// Set input
			LoomInterop.Loom.LoomSetInput(_stepState, pixels);
			
			// Forward pass: four steps
			for (int i = 0; i <= 3; i++)
			{
				// The loop runs for i = 0 through 3, so the forward step is called four times.
				LoomInterop.Loom.LoomStepForward(_stepState);
			}
			
			// Get output
			var output = LoomInterop.Loom.LoomGetOutput(_stepState);
			if (output.Length != 0)
				GD.Print($"[Classification] Raw output: [{string.Join(", ", output.Select(x => x.ToString("F4")))}]");
			
			if (output.Length == 0)
				return;
			
			// Find max confidence
			int bestClass = 0;
			float bestConfidence = output[0];
			var allPredictions = new List<string>();
			
			// Stops at whichever is shorter, outputs or class names; output [0.2, 0.7, 0.1] for
			// classes a, b, c shows "a: 20.0% | b: 70.0% | c: 10.0%" and sets the bar to 70.
			for (int i = 0; i < output.Length && i < _classNames.Count; i++)
			{
				float conf = output[i] * 100f;
				allPredictions.Add($"{_classNames[i]}: {conf:F1}%");
				
				if (output[i] > bestConfidence)
				{
					bestConfidence = output[i];
					bestClass = i;
				}
			}
			
			// Update UI with all predictions
			_inferenceLabel.Text = string.Join(" | ", allPredictions);
			_confidenceBar.Value = bestConfidence * 100f;
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[Classification] Inference error: {ex.Message}");
		}
	}
	
	/// <summary>
	/// Writes the weights and the current class order side by side; both files must exist for
	/// LoadModel and for continued training.
	/// </summary>
	private void SaveModel()
	{
		try
		{
			// Get weights from the network
			string modelId = "classification_" + _projectName;
			string weights = LoomInterop.Loom.LoomSaveModel(modelId);

			// Save model weights
			string modelPath = ProjectSettings.GlobalizePath(_projectPath + "/model.json");
			System.IO.File.WriteAllText(modelPath, weights);

			// Also save class names
			string classPath = ProjectSettings.GlobalizePath(_projectPath + "/classes.json");
			// This list fixes which output index belongs to which class name when the model is
			// used again.
			System.IO.File.WriteAllText(classPath, JsonSerializer.Serialize(_classNames));

			GD.Print($"[Classification] Model saved to {modelPath}");
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[Classification] Save failed: {ex.Message}");
		}
	}
	
	/// <summary>
	/// Needs both model.json and classes.json; the class count for the rebuilt network comes from
	/// classes.json, not from the folders, and any failure leaves the model unready.
	/// </summary>
	private void LoadModel()
	{
		try
		{
			string modelPath = ProjectSettings.GlobalizePath(_projectPath + "/model.json");
			string classPath = ProjectSettings.GlobalizePath(_projectPath + "/classes.json");
			
			if (!System.IO.File.Exists(modelPath) || !System.IO.File.Exists(classPath))
			{
				_modelReady = false;
				return;
			}
			
			// Load class names first
			string classJson = System.IO.File.ReadAllText(classPath);
			var classNames = JsonSerializer.Deserialize<List<string>>(classJson);
			
			if (classNames == null || classNames.Count == 0)
			{
				_modelReady = false;
				return;
			}
			
			_numClasses = classNames.Count;
			
			// Recreate network architecture and load weights
			var config = ClassificationTraining_v0_0_1.GetNetworkConfig(_numClasses);
			string configJson = JsonSerializer.Serialize(config);
			LoomInterop.Loom.CreateLoomNetwork(configJson);
			
			string modelJson = System.IO.File.ReadAllText(modelPath);
			string modelId = "classification_" + _projectName;
			LoomInterop.Loom.LoomLoadModel(modelJson, modelId);
			
			// Initialize step state
			if (_stepState != 0)
				LoomInterop.Loom.LoomFreeStepState(_stepState);
			_stepState = LoomInterop.Loom.LoomInitStepState(4096);
			
			_modelReady = true;
			GD.Print("[Classification] Model loaded from " + modelPath);
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[Classification] Load failed: {ex.Message}");
			_modelReady = false;
		}
	}
	
	/// <summary>
	/// _modelReady is checked first, so a project that already has a model shows "Ready" even while
	/// retraining.
	/// </summary>
	private void UpdateStatusLabel()
	{
		int totalSamples = _classSamples.Values.Sum(s => s.Count);
		string modelStatus = _modelReady ? "Ready" : (_isTraining ? "Training..." : "Not trained");
		_trainingStatusLabel.Text = $"Classes: {_classNames.Count} | Samples: {totalSamples} | {modelStatus}";
	}
	
	/// <summary>
	/// Priority is training, then running, then ready, then no model, so only one state shows at a
	/// time.
	/// </summary>
	private void UpdateStatusIndicator()
	{
		if (_isTraining)
		{
			_statusIndicator.Text = "◐ Training...";
			_statusIndicator.AddThemeColorOverride("font_color", new Color(1.0f, 0.8f, 0.3f));
		}
		else if (_isInferring)
		{
			_statusIndicator.Text = "● Running";
			_statusIndicator.AddThemeColorOverride("font_color", new Color(0.3f, 0.8f, 0.3f));
		}
		else if (_modelReady)
		{
			_statusIndicator.Text = "● Ready";
			_statusIndicator.AddThemeColorOverride("font_color", new Color(0.5f, 0.8f, 0.5f));
		}
		else
		{
			_statusIndicator.Text = "○ No Model";
			_statusIndicator.AddThemeColorOverride("font_color", new Color(0.5f, 0.5f, 0.55f));
		}
	}
	
	/// <summary>
	/// Ignored while training. Clearing _modelReady means reopening any project loads its model
	/// from disk again.
	/// </summary>
	private void OnBackToProjectsPressed()
	{
		// Cleanup
		if (_isTraining) return;
		if (_stepState != 0)
		{
			LoomInterop.Loom.LoomFreeStepState(_stepState);
			_stepState = 0;
		}
		_modelReady = false;
		
		ShowProjectSelectionView();
	}
	
	private void OnBackToMenuPressed()
	{
		if (_isTraining) return;
		if (_stepState != 0)
		{
			LoomInterop.Loom.LoomFreeStepState(_stepState);
			_stepState = 0;
		}
		// Changing scene removes this node, so _ExitTree runs afterwards; the handle is already 0
		// and is not freed twice.
		GetTree().ChangeSceneToFile("res://scenes/home.tscn");
	}
	
	/// <summary>
	/// Deletes the whole project folder, samples and model included, then returns to the picker,
	/// which rescans the disk.
	/// </summary>
	private void OnDeleteProjectPressed()
	{
		var dialog = new ConfirmationDialog();
		dialog.Title = "Delete Project";
		dialog.DialogText = $"Are you sure you want to delete '{_projectName}'?\nThis cannot be undone.";
		
		dialog.Confirmed += () =>
		{
			string path = ProjectSettings.GlobalizePath(_projectPath);
			if (System.IO.Directory.Exists(path))
				System.IO.Directory.Delete(path, true);
			
			GD.Print($"[Classification] Deleted project: {_projectName}");
			ShowProjectSelectionView();
			dialog.QueueFree();
		};
		
		dialog.Canceled += () => dialog.QueueFree();
		AddChild(dialog);
		dialog.PopupCentered();
	}
	/// <summary>
	/// Starting shares a list built at that moment and shows the server's PIN; stopping clears the
	/// PIN label.
	/// </summary>
	private void OnShareToggled(bool pressed)
	{
		if (pressed)
		{
			// Only projects that already have model.json are offered, and the list is not updated
			// while sharing stays on.
			var projects = GetShareableProjects();
			_shareServer.StartSharing(projects);
			_shareToggle.Text = "📡 Sharing ON";
			_pinLabel.Text = "PIN: " + _shareServer.Pin;
		}
		else
		{
			_shareServer.StopSharing();
			_shareToggle.Text = "📡 Enable Sharing";
			_pinLabel.Text = "";
		}
	}

	private List<ClassificationShareServer.SharedProject> GetShareableProjects()
	{
		var result = new List<ClassificationShareServer.SharedProject>();
		var dir = DirAccess.Open(_projectsBasePath);
		if (dir != null)
		{
			dir.ListDirBegin();
			string folderName = dir.GetNext();
			while (!string.IsNullOrEmpty(folderName))
			{
				if (dir.CurrentIsDir() && !folderName.StartsWith("."))
				{
					string projPath = _projectsBasePath + "/" + folderName;
					string modelPath = ProjectSettings.GlobalizePath(projPath + "/model.json");
					if (File.Exists(modelPath))
					{
						result.Add(new ClassificationShareServer.SharedProject
						{
							Name = folderName,
							Path = projPath,
							ClassCount = CountClasses(projPath)
						});
					}
				}
				folderName = dir.GetNext();
			}
			dir.ListDirEnd();
		}
		return result;
	}

	/// <summary>
	/// Returns 0 when classes.json is missing, unreadable or holds null.
	/// </summary>
	private int CountClasses(string projectPath)
	{
		string classPath = ProjectSettings.GlobalizePath(projectPath + "/classes.json");
		if (File.Exists(classPath))
		{
			try
			{
				string json = File.ReadAllText(classPath);
				var classes = JsonSerializer.Deserialize<List<string>>(json);
				return classes?.Count ?? 0;
			}
			catch { }
		}
		return 0;
	}

	/// <summary>
	/// One button toggles scanning; the discovery dialog opens only when a scan starts.
	/// </summary>
	private void OnFindSharesPressed()
	{
		if (_shareClient.IsScanning)
		{
			_shareClient.StopScanning();
			_findSharesBtn.Text = "🔍 Find Shares";
		}
		else
		{
			_shareClient.StartScanning();
			_findSharesBtn.Text = "⏹ Stop Scan";
			ShowDiscoveryDialog();
		}
	}

	/// <summary>
	/// Builds a fingerprint from each server's address, project count and project names, so two
	/// servers with projects "a" and "b" give a different string from one server with "ab" only
	/// when addresses or counts differ; an unchanged fingerprint skips the redraw.
	/// </summary>
	private void OnServersDiscovered(List<ClassificationShareClient.DiscoveredServer> servers)
	{
		var sb = new System.Text.StringBuilder();
		foreach (var s in servers)
		{
			sb.Append(s.Address?.ToString() ?? "");
			sb.Append(s.ProjectCount);
			foreach (var proj in s.Projects) sb.Append(proj.Name);
		}
		string currentHash = sb.ToString();
		if (currentHash == _lastDiscoveryHash) return;
		_lastDiscoveryHash = currentHash;
		_discoveredServers = servers;
		RefreshDiscoveryList();
	}

	/// <summary>
	/// Progress arrives as a fraction, so 0.42 shows as 42 on the bar.
	/// </summary>
	private void OnDownloadProgress(float progress)
	{
		if (_downloadProgress != null)
			_downloadProgress.Value = progress * 100;
	}

	/// <summary>
	/// The list and progress bar are stored in fields so discovery and download callbacks can
	/// update them while the dialog is open.
	/// </summary>
	private void ShowDiscoveryDialog()
	{
		var dialog = new AcceptDialog();
		dialog.Title = "Find Shared Models";
		dialog.Size = new Vector2I(500, 400);
		dialog.GetOkButton().Text = "Close";

		var vbox = new VBoxContainer();
		vbox.AddThemeConstantOverride("separation", 10);
		dialog.AddChild(vbox);

		var label = new Label { Text = "Scanning for nearby devices..." };
		vbox.AddChild(label);

		_discoveryList = new VBoxContainer();
		_discoveryList.AddThemeConstantOverride("separation", 8);
		vbox.AddChild(_discoveryList);

		_downloadProgress = new ProgressBar();
		_downloadProgress.CustomMinimumSize = new Vector2(0, 20);
		_downloadProgress.ShowPercentage = true;
		_downloadProgress.Value = 0;
		vbox.AddChild(_downloadProgress);

		// Both closing paths stop the scan and reset the button text before freeing the dialog.
		dialog.Canceled += () =>
		{
			_shareClient.StopScanning();
			_findSharesBtn.Text = "🔍 Find Shares";
			dialog.QueueFree();
		};
		dialog.Confirmed += () =>
		{
			_shareClient.StopScanning();
			_findSharesBtn.Text = "🔍 Find Shares";
			dialog.QueueFree();
		};

		AddChild(dialog);
		dialog.PopupCentered();
		// Fills the new list with servers already found by an earlier scan, or with the
		// empty-state label.
		RefreshDiscoveryList();
	}

	/// <summary>
	/// Clears the old entries and adds one panel per server, each holding a row per shared project
	/// with its own PIN field and download button.
	/// </summary>
	private void RefreshDiscoveryList()
	{
		if (_discoveryList == null) return;

		foreach (var child in _discoveryList.GetChildren())
			child.QueueFree();

		foreach (var server in _discoveredServers)
		{
			var serverPanel = new VBoxContainer();
			serverPanel.AddThemeConstantOverride("separation", 4);

			var deviceLabel = new Label { Text = $"📱 {server.DeviceName}" };
			deviceLabel.AddThemeFontSizeOverride("font_size", 16);
			serverPanel.AddChild(deviceLabel);

			foreach (var proj in server.Projects)
			{
				var projRow = new HBoxContainer();
				projRow.AddThemeConstantOverride("separation", 10);

				var projLabel = new Label { Text = $"  📁 {proj.Name} ({proj.ClassCount} classes)" };
				projLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				projRow.AddChild(projLabel);

				var pinInput = new LineEdit { PlaceholderText = "PIN" };
				pinInput.CustomMinimumSize = new Vector2(80, 0);
				projRow.AddChild(pinInput);

				var dlBtn = new Button { Text = "⬇ Download" };
				// Copied into locals so each button's lambda downloads its own project from its
				// own server.
				string projName = proj.Name;
				var addr = server.Address;
				dlBtn.Pressed += async () =>
				{
					string pin = pinInput.Text.Trim();
					if (string.IsNullOrEmpty(pin))
					{
						GD.Print("[Classification] Enter PIN to download");
						return;
					}

					dlBtn.Disabled = true;
					dlBtn.Text = "Downloading...";

					// Null means the download failed, and the button is re-enabled for another
					// try; if extraction fails, the button stays disabled.
					byte[] zipData = await _shareClient.DownloadProjectAsync(addr, projName, pin);
					if (zipData != null)
					{
						string result = _shareClient.ExtractProject(zipData, _projectsBasePath);
						if (result != null)
						{
							dlBtn.Text = "✓ Done!";
							// A successful extract refreshes the cards so the new project appears
							// at once.
							PopulateProjectList();
						}
						else
						{
							dlBtn.Text = "✗ Failed";
						}
					}
					else
					{
						dlBtn.Text = "✗ Failed";
						dlBtn.Disabled = false;
					}
				};
				projRow.AddChild(dlBtn);

				serverPanel.AddChild(projRow);
			}

			_discoveryList.AddChild(serverPanel);
		}

		// The placeholder is added after the loop, so it shows only when no server has been found.
		if (_discoveredServers.Count == 0)
		{
			var noServersLabel = new Label { Text = "No devices found yet..." };
			noServersLabel.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.6f));
			_discoveryList.AddChild(noServersLabel);
		}
	}

	/// <summary>
	/// Frees the native handle when the screen leaves the tree, covering exits that skipped the
	/// back buttons.
	/// </summary>
	public override void _ExitTree()
	{
		base._ExitTree();
		if (_stepState != 0)
		{
			LoomInterop.Loom.LoomFreeStepState(_stepState);
			_stepState = 0;
		}
	}
}

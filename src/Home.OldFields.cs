/*
 * Holds the private state of the Home node, a Node3D: references to scene nodes, cameras and UI
 * controls, plus flags, timers, orbit values and saved positions. Only fields live here, with no
 * methods, so the values below are just their starting state. Reference fields without an
 * initializer start as null, bools as false and numbers as zero until something assigns them.
 */
using Godot;
using System.Text.Json;

public partial class Home : Node3D
{
	private ProceduralGeneration _proceduralGeneration;
	private Player _player;
	private Camera3D _camera;
	private CheckButton _vegetationCheckButton;
	private Button _viewToggleButton;
	private Button _enterSceneButton;
	private Button _viewerPhysicsButton;
	private Button _viewerCameraButton;
	private DynamicShatterScene _cameraFocusScene;
	private Camera3D _sceneCamera;
	private bool _isViewerPhysicsActive = false;
	private bool _isViewerCameraActive = false;
	private bool _isViewerMode = false;
	/// <summary>
	/// The orbit starts at angle 0, height 5 and distance 15; the height and distance are the only
	/// non-zero numeric defaults in the class.
	/// </summary>
	private float _cameraOrbitAngle = 0f;
	private float _cameraOrbitHeight = 5f;
	private float _cameraOrbitDistance = 15f;
	
	private Control _weapons;
	private Control _mobileTouchUI;
	
	private DynamicShatterScene _focusedDync;
	
	private bool _isEnterSceneCameraActive = false;
	private float _enterSceneCameraTimer = 0f;
	/// <summary>
	/// Explicitly null at start; no JSON string is pending until one is assigned.
	/// </summary>
	private string _pendingSceneJson = null;
	private bool _hasShatteredForEnterScene = false;
	
	private Node3D _lassoIndicator;
	private Node3D _physicalLasso;
	private bool _isLassoing = false;
	private Vector3 _lassoTarget = Vector3.Zero;
	private bool _wasLassoPressed = false;
	private bool _wasTeleportPressed = false;
	
	private bool _isBoosting = false;
	private bool _wasBoostPressed = false;
	private bool _wasLaserPressed = false;
	
	private Node3D _shatter;
	
	private bool _isFollowing = false;
	private Node3D _followTarget = null;
	/// <summary>
	/// Two separate Planet references that both start as null, so neither can be read before it is
	/// set.
	/// </summary>
	private Planet _currentPlanetCenter = null;
	private Planet _currentPlanet = null;
	private float _playerYaw = 0.0f;
	
	private CheckButton _onlineSceneToggle;
	
	private Button _playButton;
	private Button _pauseButton;
	
	private bool _isPaused = false;
	private bool _isUIHidden = false;
	private bool _isPlayerHidden = false;
	
	/// <summary>
	/// These two Vector3 fields have no initializer, so as a struct default they start at
	/// Vector3.Zero, the same value _savedOpenWorldPosition is given explicitly.
	/// </summary>
	private Vector3 _initialPlayerPos;
	private Vector3 _initialCubePos;
	
	private bool _reloadInProgress = false;
	
	private Node _playGamesAutoload;
	/// <summary>
	/// Typed only as GodotObject, the Godot base type, so the compiler checks no plugin-specific
	/// members on this reference.
	/// </summary>
	private GodotObject _playGamesAndroidPlugin;
	
	private bool _playGamesInitialized = false;
	
	private bool _playGamesInitAttempted = false;
	
	private Control _teleportMenu;
	private ColorRect _musicPlayer;
	
	private Button _musicMenuButton;
	private Button _statsMenuButton;
	private Button _teleportMenuButton;
	private Button _controlsMenuButton;
	private Button _storeMenuButton;
	private Button _trainingMenuButton;
	private ColorRect _statsPanel;
	private ColorRect _mainMenuPanel;
	private ColorRect _storePanel;
	private Control _shopPanel;
	private Control _trainingPanel;
	
	private Button _aiScenesMenuButton;
	private ColorRect _aiScenesPanel;
	private Button _combatMenuButton;
	private ColorRect _combatMenuPanel;
	private Button _aiChatButton;
	private Button _aiBackButton;
	
	private ColorRect _menuBackgroundOverlay;
	private Label _userStatusLabel;
	
	private ColorRect _settingsPanel;
	private Button _settingsMenuButton;
	private Button _exitButton;
	private Button _settingsCloseButton;
	
	private Button _classificationBtn;
	private Button _regressionBtn;
	private Button _generativeBtn;
	private Button _clusteringBtn;
	private Button _rlBtn;
	private Button _anomalyBtn;
	private Button _recommendationBtn;
	
	private HSlider _maxPlanetsSlider;
	private Label _maxPlanetsValueLabel;
	private HSlider _lodDistanceSlider;
	private Label _lodDistanceValueLabel;
	private CheckButton _lodTowerCheckButton;
	private CheckButton _lodGridCheckButton;
	
	private SpinBox _aiCountSpinBox;
	private Button _applyCountButton;
	private Button _trainModelButton;
	private Button _clearAIButton;
	private Button _enableTCPPossessionButton;
	private Label _trainingStatsLabel;
	
	private LineEdit _tcpInput;
	private LineEdit _udpInput;
	private Button _toggleAIButton;
	
	private AISplitScreenManager _aiSplitScreenManager;

	private GenericPossessionClient _possessionClient;
	private bool _isPossessionMode = false;
	/// <summary>
	/// Starts at 0, which as an index points to the first entry of whatever collection it is used
	/// with.
	/// </summary>
	private int _possessionTargetIndex = 0;
	private Camera3D _possessionCamera = null;
	
	/// <summary>
	/// Starts at zero, so the timer counts from its first use.
	/// </summary>
	private float _autoSaveTimer = 0f;
	
	private Node3D _viewerSceneRoot = null;
	private Control _viewerUIContainer = null;
	
	private Vector3 _savedOpenWorldPosition = Vector3.Zero;
}

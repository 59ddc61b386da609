using Godot;
using Godot.Collections;
using System.Collections.Generic;

public partial class Home : Node3D
{
	// Camera mode tracking
	private bool _cameraFocusScene = false;
	private Camera3D _sceneCamera = null;

	
	// Scene viewer controls
	private bool _isViewerPhysicsActive = false;
	private bool _isViewerCameraActive = false;
	private bool _isViewerMode = false;
	/// <summary>
	/// The orbit begins at angle 0, 2 units high and 5 units out from the focus.
	/// </summary>
	private float _cameraOrbitAngle = 0f;
	private float _cameraOrbitHeight = 2f;
	private float _cameraOrbitDistance = 5f;
	private Node3D _focusedDync = null; // The Dync we're focusing camera on
	
	// Enter scene camera
	private bool _isEnterSceneCameraActive = false;
	private float _enterSceneCameraTimer = 0f;
	private string _pendingSceneJson = "";
	private List<Vector3> _playerPositions = new List<Vector3>();
	private bool _hasShatteredForEnterScene = false; // Track if we've shattered for current scene
	

	// Lasso controls
	private bool _isLassoing = false;
	private RigidBody3D _lassoTarget = null;
	private bool _wasLassoPressed = false;
	private bool _wasTeleportPressed = false;
	
	// Shift key (boost)
	private bool _isBoosting = false;
	private bool _wasBoostPressed = false;
	private bool _wasLaserPressed = false;
	
	// Scene state
	private bool _isFollowing = false;
	private RigidBody3D _followTarget = null;
	private Vector3 _currentPlanetCenter = Vector3.Zero;
	private Planet _currentPlanet = null;
	private float _playerYaw = 0;
	
	// Android native PlayGamesPlugin support
	private bool _playGamesInitialized = false;
	private bool _playGamesInitAttempted = false;
	
	// Scene state
	private bool _isPaused = true;
	private bool _isUIHidden = false;
	private bool _isPlayerHidden = false;
	/// <summary>
	/// The player and cube spawn points share X and Y and differ by 5 on Z, keeping them 5 units
	/// apart at start.
	/// </summary>
	private Vector3 _initialPlayerPos = new Vector3(5, 10, 0);
	private Vector3 _initialCubePos = new Vector3(5, 10, 5);
	private bool _reloadInProgress = false;
	
	// Possession mode (TCP/UDP controls specific AI by index)
	private bool _isPossessionMode = false;
	/// <summary>
	/// Starts at -1, which is outside any valid list index, so no AI is targeted until one is
	/// chosen.
	/// </summary>
	private int _possessionTargetIndex = -1;
	
	// AI state saved before reload, used to pause newly spawned AI after reload
	private List<Transform3D> _savedAITransforms = new List<Transform3D>();
	
	// Panel management for mobile - tracks all panels for single-panel enforcement
	private List<Control> _allPanels = new List<Control>();
}

using Godot;
using System;
using System.Collections.Generic;

#nullable enable

public partial class PlanetManager : Node3D
{
    // Здесь будем хранить уже созданные планеты для легкого доступа по их координатам и сидам.
    private Dictionary<Vector3, Node3D> _activePlanets = new(); // Dictionary to track currently loaded planets by their position
    private const ulong GLOBAL_SEED = 123456789;
    
    // Дистанции в метрах для управления жизненным циклом планет:
    // Внутри радиуса спавна планеты просто создаются, но не инициализируются (остаются пустыми заглушками).
    // Инициализация: объединение вершин и сборка мешей — тяжелый процесс. Он запускается только в пределах радиуса инициализации.
    // Деинициализация и удаление: если игрок отошел от планеты, сначала удаляем её меши (деинициализация).
    // А когда отходит вообще за радиус деспавна — полностью удаляем объект планеты из памяти с помощью QueueFree().
    private float _spawnRadius = 10000f;      // Планеты создаются при приближении на 10 тыс. метров
    private float _despawnRadius = 15000f;    // Планеты удаляются с квадратной решетки, когда игрок уходит на 15 тыс. метров
    private float _initRadius = 2000f;       // Генерация самой планеты (меши, линии) начинается при 2 км от игрока
    private float _deinitRadius = 2500f;      // Если вдруг отошли на 2.5 км, удаляем только тяжелую геометрию
    
    private int _maxInitPlanets = 50;         // Максимальное количество инициализаций планет одновременно

    public int MaxVisiblePlanets { get; set; } = 10; // Максимальное количество видимых планет для оптимизации производительности
    public float LODDistance { get; private set; } = 2000f; // Дистанция отображения далеких планет (обновляется в реальном времени)

    private float _gridSpacing = 800f;
    private float _verticalSpacing = 800f; // Добавлено для независимой вертикальной плотности
    private bool _infiniteMode = true; // Enable infinite planet generation - бесконечный режим включен по умолчанию
    private MultiMeshInstance3D? _multiMeshInstance;
    private MultiMesh? _multiMesh;
    private Dictionary<Vector3, int> _planetPositionToInstanceIndex = new(); // Mapping planet world position to its instance index in MultiMesh
    private float _distantPlanetRadius = 5000f; // Радиус отображения далеких планет (синхронизируется с LODDistance)
    private int _distantPlanetGridSize = 60; // Размер "крыльев" (увеличено для предотвращения исчезновения на краях)
    
    // LOD MultiMesh Towers and Beams (for planets outside _spawnRadius)
    private MultiMeshInstance3D? _towerBaseMultiMeshInstance;
    private MultiMesh? _towerBaseMultiMesh;
    private MultiMeshInstance3D? _towerBeamMultiMeshInstance;
    private MultiMesh? _towerBeamMultiMesh;
    private Dictionary<Vector3, int> _planetPositionToTowerStartIndex = new(); // First index in MultiMesh for towers of this planet
    
    // LOD Cache to prevent constant rebuilding
    private Vector3 _lastLODCenter = Vector3.Zero;
    private Vector3 _lastLODForward = Vector3.Forward;
    private bool _hasGeneratedLOD = false;
    
    public override void _Ready()
    {
        InitializeMultiMesh();
    }
    
    private void InitializeMultiMesh()
    {
        // Create MultiMeshInstance3D for distant planet LOD rendering
        _multiMeshInstance = new MultiMeshInstance3D();
        
        // Create MultiMesh resource
        _multiMesh = new MultiMesh();
        
        // Create a simple sphere mesh for distant planets (low poly for performance)
        var sphereMesh = new SphereMesh();
        sphereMesh.Radius = 100f;
        sphereMesh.Height = 200f;
        sphereMesh.RadialSegments = 16; // Low poly for distant view
        sphereMesh.Rings = 8;
        
        // Create material for distant planets with vertex colors (biome colors)
        var material = new StandardMaterial3D();
        material.VertexColorUseAsAlbedo = true;
        sphereMesh.Material = material;
        
        _multiMesh.Mesh = sphereMesh;
        _multiMesh.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        // Per-instance colors reach the albedo only because VertexColorUseAsAlbedo is set on the
        // material.
        _multiMesh.UseColors = true; // Enable per-instance color customization
        
        // Set initial instance count (will be updated dynamically)
        _multiMesh.InstanceCount = 0;
        
        _multiMeshInstance.Multimesh = _multiMesh;
        // The instance is added as a child so that it renders in this node's space.
        AddChild(_multiMeshInstance);
        
        // --- Tower Base LOD MultiMesh ---
        _towerBaseMultiMeshInstance = new MultiMeshInstance3D();
        _towerBaseMultiMesh = new MultiMesh();
        
        var boxMesh = new BoxMesh();
        boxMesh.Size = new Vector3(10.0f, 50.0f, 10.0f); // 10m x 10m x 50m (height is outward direction)
        
        var towerMaterial = new StandardMaterial3D();
        towerMaterial.AlbedoColor = new Color(0.1f, 0.1f, 0.1f, 1.0f); // Dark grey/black
        towerMaterial.Metallic = 0.8f;
        towerMaterial.Roughness = 0.2f;
        towerMaterial.EmissionEnabled = true;
        towerMaterial.Emission = new Color(0.5f, 0.0f, 1.0f, 1.0f); // Slight violet glow
        towerMaterial.EmissionEnergyMultiplier = 2.0f;
        boxMesh.Material = towerMaterial;
        
        _towerBaseMultiMesh.Mesh = boxMesh;
        _towerBaseMultiMesh.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        _towerBaseMultiMesh.InstanceCount = 0;
        
        _towerBaseMultiMeshInstance.Multimesh = _towerBaseMultiMesh;
        AddChild(_towerBaseMultiMeshInstance);
        
        // --- Beam LOD MultiMesh ---
        _towerBeamMultiMeshInstance = new MultiMeshInstance3D();
        _towerBeamMultiMesh = new MultiMesh();
        
        var cylinderMesh = new CylinderMesh();
        cylinderMesh.TopRadius = 2.0f; // Wider
        cylinderMesh.BottomRadius = 2.0f;
        cylinderMesh.Height = 500.0f;  // Much longer beam
        
        var beamMaterial = new StandardMaterial3D();
        beamMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        beamMaterial.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        beamMaterial.AlbedoColor = new Color(0.5f, 0.0f, 1.0f, 0.5f); // Violet with Slightly reduced opacity
        beamMaterial.EmissionEnabled = true;
        beamMaterial.Emission = new Color(0.5f, 0.0f, 1.0f, 1.0f);
        beamMaterial.EmissionEnergyMultiplier = 5.0f; // Brighter glow for long beam
        beamMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        // The beam is additive, unshaded and culled on neither side, so it glows evenly from every
        // viewing angle.
        beamMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        cylinderMesh.Material = beamMaterial;
        
        _towerBeamMultiMesh.Mesh = cylinderMesh;
        _towerBeamMultiMesh.TransformFormat = MultiMesh.TransformFormatEnum.Transform3D;
        _towerBeamMultiMesh.InstanceCount = 0;
        
        _towerBeamMultiMeshInstance.Multimesh = _towerBeamMultiMesh;
        AddChild(_towerBeamMultiMeshInstance);
        
        // Generate distant planets on startup
        GenerateDistantPlanets();
        // The startup build above still used the initial 5000 radius. From here on, every rebuild
        // covers LODDistance instead (2000 by default), so the first frame can show a wider ring
        // of spheres than later rebuilds.
        _distantPlanetRadius = LODDistance;
    }
    
    // === LOD SYSTEM: CACHED DISTANT PLANETS ===
    // Planets around the viewer are displayed as low-poly sphere meshes using MultiMesh for optimal performance.
    // The cached area is rebuilt when the viewer moves or turns significantly.

    public void UpdateLOD(Vector3 playerPos, Vector3 playerForward)
    {
        bool shouldRegen = !_hasGeneratedLOD;
        
        if (!shouldRegen)
        {
            // Check if player moved significantly from the cached center
            // We use the grid spacing as the threshold. 
            // This means if the grid is sparse, we might check more often, but it's conservative.
            float dist = _lastLODCenter.DistanceTo(playerPos);
            // Moving more than one horizontal spacing (800 by default) from the cached center
            // forces a rebuild.
            if (dist > _gridSpacing)
            {
                shouldRegen = true;
            }
        }
        
        if (!shouldRegen)
        {
            // Check if player looked away significantly
            // dot product: 1.0 = same direction, 0.0 = perpendicular, -1.0 = opposite
            // We want to update when we look away a bit to keep the "fresh" area ahead.
            // Let's use a threshold of 0.98 (approx 11 degrees).
            
            if (_lastLODForward.Dot(playerForward) < 0.98f) 
            {
                shouldRegen = true;
            }
        }
        
        if (shouldRegen)
        {
            GenerateDistantPlanets(playerPos, playerForward);
            foreach (var active in _activePlanets.Keys)
            {
                SetDistantPlanetVisible(active, false);
            }
        }
    }

    private void GenerateDistantPlanets()
    {
        // Builds around the origin with no view direction, so every planet within the radius is
        // included.
        GenerateDistantPlanets(Vector3.Zero, Vector3.Zero);
    }

    private void GenerateDistantPlanets(Vector3 centerPos, Vector3 forwardDir)
    {
        // Update cache
        _lastLODCenter = centerPos;
        _lastLODForward = forwardDir;
        _hasGeneratedLOD = true;
        
        // Calculate player cell to center the fixed grid around it
        var playerCell = new Vector3I(
            Mathf.RoundToInt(centerPos.X / _gridSpacing),
            Mathf.RoundToInt(centerPos.Y / _verticalSpacing),
            Mathf.RoundToInt(centerPos.Z / _gridSpacing)
        );
        
        var transforms = new List<Transform3D>();
        var instanceColors = new List<Color>();
        // The index map is rebuilt from scratch, so every instance comes back visible. Callers
        // that rebuild must hide the spheres of active planets again afterwards, as
        // UpdateLODSettings and UpdateLODDistance do.
        _planetPositionToInstanceIndex.Clear();
        
        // A size of 60 gives a radius of 30 cells, so 61³ = 226,981 cells are visited per rebuild
        // before the distance filter drops most of them.
        int gridRadius = _distantPlanetGridSize / 2;
        // -0.707 is cos(135°). Planets whose direction lies more than about 135° from the view
        // direction are dropped.
        float dotThreshold = -0.707f; // Planets more than ~135 degrees away from the view direction are skipped
        
        for (int x = playerCell.X - gridRadius; x <= playerCell.X + gridRadius; x++)
        {
            for (int y = playerCell.Y - gridRadius; y <= playerCell.Y + gridRadius; y++)
            {
                for (int z = playerCell.Z - gridRadius; z <= playerCell.Z + gridRadius; z++)
                {
                    Vector3 gridPos = new Vector3(x * _gridSpacing, y * _verticalSpacing, z * _gridSpacing);
                    
                    // 1. Distance Check (Spherical)
                    if (gridPos.DistanceTo(centerPos) > _distantPlanetRadius) continue;
                    
                    // 2. Directional Check (Frustum-ish)
                    // If we have a valid direction, check if planet is in front
                    if (forwardDir != Vector3.Zero)
                    {
                        Vector3 dirToPlanet = (gridPos - centerPos).Normalized();
                        // Always include planets that are very close (e.g. immediate neighbors) to avoid pop-in behind us
                        if (gridPos.DistanceTo(centerPos) > _gridSpacing) 
                        {
                            if (dirToPlanet.Dot(forwardDir) < dotThreshold) continue;
                        }
                    }
                    
                    var cell = new Vector3I(x, y, z);
                    string cellSeed;
                    // If the cell already has planet data, its seed is reused. Otherwise the cell
                    // hash is used, which is the same seed GeneratePlanetDataForCell would assign,
                    // so the sphere's color matches the planet that later spawns there.
                    if (Global.PlanetsGrid.ContainsKey(cell) && Global.PlanetsGrid[cell].Count > 0)
                    {
                        cellSeed = Global.PlanetsGrid[cell][0].Seed.ToString();
                    }
                    else
                    {
                        cellSeed = HashGridCell(cell).ToString();
                    }
                    
                    // Get biome color for this planet
                    Color biomeColor = Planet.GetBiomeColor(cellSeed);
                    
                    var transform = new Transform3D(Basis.Identity, gridPos);
                    transforms.Add(transform);
                    instanceColors.Add(biomeColor);
                    
                    // The key is the exact float world position cell * spacing. Lookups by
                    // planetData.Position only match if that position was computed the same way,
                    // bit for bit.
                    _planetPositionToInstanceIndex[gridPos] = transforms.Count - 1;
                }
            }
        }
        
        _multiMesh.InstanceCount = transforms.Count;
        for (int i = 0; i < transforms.Count; i++)
        {
            _multiMesh.SetInstanceTransform(i, transforms[i]);
            _multiMesh.SetInstanceColor(i, instanceColors[i]);
        }

        // --- Generate Tower LODs ---
        var towerTransforms = new List<Transform3D>(); // Base
        var beamTransforms = new List<Transform3D>();  // Beam
        
        _planetPositionToTowerStartIndex.Clear();
        
        Vector3[] directions = {
            Vector3.Up, Vector3.Down,
            Vector3.Left, Vector3.Right,
            Vector3.Forward, Vector3.Back
        };
        float distanceFromCenter = 100.0f;
        
        foreach (var kvp in _planetPositionToInstanceIndex)
        {
            Vector3 center = kvp.Key;
            // Each planet owns six consecutive tower slots, one per entry of directions, in the
            // same order. SetDistantPlanetVisible relies on this fixed count of six and this order
            // to address the towers of a planet.
            _planetPositionToTowerStartIndex[center] = towerTransforms.Count;

            foreach (var dirVec in directions)
            {
                Vector3 pos = center + dirVec * distanceFromCenter;

                // Orientation
                Vector3 localUp = dirVec;
                Vector3 localRight = localUp.Cross(Vector3.Up).Normalized();
                // For Up and Down, the cross product with Vector3.Up is zero and cannot be
                // normalized, so Vector3.Right is used as the reference axis instead.
                if (localRight.LengthSquared() < 0.001f) localRight = localUp.Cross(Vector3.Right).Normalized();
                
                Vector3 localForward = localRight.Cross(localUp).Normalized();
                // The box and cylinder meshes are tall along local Y, so localUp becomes the Y
                // column. This makes each tower point outward along its direction.
                Basis tBasis = new Basis(localRight, localUp, -localForward);

                // 1. Base Transform (Box)
                towerTransforms.Add(new Transform3D(tBasis, pos));

                // 2. Beam Transform (Cylinder starting at base, extending 500 units)
                if (Global.LODGridEnabled)
                {
                    // 275 is 25 (half of the 50 m box height) plus 250 (half of the 500 m
                    // cylinder). This puts the beam's lower end exactly on top of the tower box,
                    // and the beam extends outward along the tower's local up.
                    var beamPos = pos + tBasis * new Vector3(0f, 275f, 0f);
                    beamTransforms.Add(new Transform3D(tBasis, beamPos));
                }
            }
        }
        
        // Set base visibility
        if (Global.LODTowerEnabled)
        {
            _towerBaseMultiMesh.InstanceCount = towerTransforms.Count;
            for (int i = 0; i < towerTransforms.Count; i++)
            {
                _towerBaseMultiMesh.SetInstanceTransform(i, towerTransforms[i]);
            }
        }
        else
        {
            _towerBaseMultiMesh.InstanceCount = 0;
        }

        // Set beam visibility
        if (Global.LODTowerEnabled && Global.LODGridEnabled)
        {
            _towerBeamMultiMesh.InstanceCount = beamTransforms.Count;
            for (int i = 0; i < beamTransforms.Count; i++)
            {
                _towerBeamMultiMesh.SetInstanceTransform(i, beamTransforms[i]);
            }
        }
        else
        {
            _towerBeamMultiMesh.InstanceCount = 0;
        }
    }
    
    public void UpdateLODSettings()
    {
        GenerateDistantPlanets(_lastLODCenter, _lastLODForward);
        
        // Hide the LOD instances of planets that are currently active
        // (otherwise the rebuilt LOD would draw them on top of the real planets)
        foreach (var active in _activePlanets.Keys)
        {
            SetDistantPlanetVisible(active, false);
        }
    }

    private void SetDistantPlanetVisible(Vector3 position, bool visible)
    {
        if (_planetPositionToInstanceIndex.TryGetValue(position, out int index))
        {
            // The index can be stale if the map and the MultiMesh fall out of step. The guard logs
            // the problem and returns instead of writing past InstanceCount.
            if (index >= _multiMesh.InstanceCount)
            {
                GD.PrintErr($"[PlanetManager] CRITICAL: Index {index} out of bounds! InstanceCount: {_multiMesh.InstanceCount}. Position: {position}");
                return;
            }
            
            var currentTransform = _multiMesh.GetInstanceTransform(index);
            if (visible)
            {
                 // Restore original transform (position)
                 currentTransform.Basis = Basis.Identity;
            }
            else
            {
                 // A zero-scale basis hides the instance while keeping InstanceCount unchanged.
                 // Every stored index into the MultiMesh therefore stays valid until the next
                 // rebuild.
                 currentTransform.Basis = Basis.Identity.Scaled(Vector3.Zero);
            }
            _multiMesh.SetInstanceTransform(index, currentTransform);
            
            // Hide/Show towers as well
            if (Global.LODTowerEnabled && _planetPositionToTowerStartIndex.TryGetValue(position, out int tStartIdx))
            {
                const int towersPerPlanet = 6;
                
                for (int i = 0; i < towersPerPlanet; i++)
                {
                    int tIdx = tStartIdx + i;
                    
                    var tTransBase = _towerBaseMultiMesh.GetInstanceTransform(tIdx);
                    // Beam slots share the tower index because both lists add one entry per
                    // direction in the same order.
                    var tTransBeam = _towerBeamMultiMesh.GetInstanceTransform(tIdx);
                    
                    if (visible)
                    {
                        // Re-calculate transform based on known planet position and direction index
                        // This is safer than trying to undo scaling on existing transform
                        Vector3[] directions = {
                            Vector3.Up, Vector3.Down,
                            Vector3.Left, Vector3.Right,
                            Vector3.Forward, Vector3.Back
                        };
                        // The transform is rebuilt from the planet position and direction, because
                        // a zero-scaled basis cannot be scaled back to its original orientation.
                        Vector3 dirVec = directions[i];
                        float dist = 100.0f;
                        Vector3 pos = position + dirVec * dist;
                        
                        Vector3 localUp = dirVec;
                        Vector3 localRight = localUp.Cross(Vector3.Up).Normalized();
                        if (localRight.LengthSquared() < 0.001f) localRight = localUp.Cross(Vector3.Right).Normalized();
                        
                        Vector3 localForward = localRight.Cross(localUp).Normalized();
                        Basis tBasis = new Basis(localRight, localUp, -localForward);
                        
                        // Base
                        tTransBase = new Transform3D(tBasis, pos);
                        
                        // Beam
                        var beamPos = pos + tBasis * new Vector3(0f, 275f, 0f);
                        tTransBeam = new Transform3D(tBasis, beamPos);
                    }
                    else
                    {
                        tTransBase.Basis = Basis.Identity.Scaled(Vector3.Zero);
                        tTransBeam.Basis = Basis.Identity.Scaled(Vector3.Zero);
                    }
                    
                    _towerBaseMultiMesh.SetInstanceTransform(tIdx, tTransBase);
                    
                    // Only show beams if LODGridEnabled
                    if (Global.LODGridEnabled)
                    {
                        _towerBeamMultiMesh.SetInstanceTransform(tIdx, tTransBeam);
                    }
                    else
                    {
                        // Force hide beams
                         _towerBeamMultiMesh.SetInstanceTransform(tIdx, new Transform3D(Basis.Identity.Scaled(Vector3.Zero), Vector3.Zero));
                    }
                }
            }
        }
    }
    
    // Метод для обновления LOD дистанции в реальном времени
    public void UpdateLODDistance(float newDistance)
    {
        // Проверяем на значимое изменение, чтобы избежать бесконечных циклов с FP точностью
        if (Mathf.IsEqualApprox(LODDistance, newDistance)) return;

        LODDistance = newDistance;
        _distantPlanetRadius = newDistance;
        
        GD.Print($"[PlanetManager] 🔄 Updating LOD distance to {LODDistance}");
        
        // Пересоздаем кэшированные далекие планеты
        GenerateDistantPlanets(_lastLODCenter, _lastLODForward);
        
        // Скрываем LOD-меши активных планет
        foreach (var active in _activePlanets.Keys)
        {
            SetDistantPlanetVisible(active, false);
        }
    }
    
    public override void _Process(double delta)
    {
        // Обновление планет управляется извне через UpdatePlanets().
    }
    
    public void UpdatePlanets(List<Vector3> focusPositions)
    {
        if (focusPositions == null || focusPositions.Count == 0) return;
        
        // Important: Sort by distance to ensure closest planets are processed first
        // (prevents FIFO issue with MaxInitPlanets)
        var nearby = new HashSet<(PlanetData data, float dist)>();
        var checkedCells = new HashSet<Vector3>();
        
        // Собираем кандидатов из ВСЕХ focus-позиций
        foreach (var focus in focusPositions)
        {
            // Floor is used here, while the LOD grid centers with RoundToInt, so the two grids
            // pick their center cell differently near cell boundaries. The 3x3x3 loop covers the
            // focus cell and its 26 neighbours.
            int gridX = Mathf.FloorToInt(focus.X / _gridSpacing);
            int gridY = Mathf.FloorToInt(focus.Y / _verticalSpacing);
            int gridZ = Mathf.FloorToInt(focus.Z / _gridSpacing);
            
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                var currentCell = new Vector3I(gridX + dx, gridY + dy, gridZ + dz);
                // Cells shared by several focus positions are processed only once, so the same
                // PlanetData is not added twice.
                if (checkedCells.Contains(currentCell)) continue;
                checkedCells.Add(currentCell);

                // When limited, only allow planets at the desired grid cell
                if (Global.LimitPlanetsToCell && currentCell != Global.DesiredGridCell)
                {
                    continue;
                }

                EnsurePlanetDataForCell(currentCell);
                
                if (!Global.PlanetsGrid.ContainsKey(currentCell)) continue;
                
                foreach (var data in Global.PlanetsGrid[currentCell])
                {
                    // Дистанция до ТОЧНО БЛИЖАЙШЕГО из focus-позиций
                    float distToClosestFocus = float.MaxValue;
                    foreach (var f in focusPositions)
                    {
                        float d = f.DistanceTo(data.Position);
                        if (d < distToClosestFocus) distToClosestFocus = d;
                    }

                    // Попадаем ли в радиус спавна хотя бы одного игрока?
                    if (distToClosestFocus <= _spawnRadius)
                    {
                        nearby.Add((data, distToClosestFocus));
                    }
                }
            }
        }
        
        var sortedNearby = new List<(PlanetData data, float dist)>(nearby);
        sortedNearby.Sort((a, b) => a.dist.CompareTo(b.dist));
        
        // Each focus position is guaranteed at least two slots. With MaxVisiblePlanets 10, three
        // focuses still give a limit of 10, while six focuses raise it to 12.
        int maxVisiblePlanets = Math.Max(MaxVisiblePlanets, focusPositions.Count * 2);
        var visiblePlanets = sortedNearby.Count > maxVisiblePlanets 
            ? sortedNearby.GetRange(0, maxVisiblePlanets)
            : sortedNearby;
            
        var neededPositions = new HashSet<Vector3>();
        
        // 1. Спавним недостающие (бесшовная замена LOD-меша на месте)
        foreach (var (planetData, dist) in visiblePlanets)
        {
            neededPositions.Add(planetData.Position);
            
            // Если планеты нет вообще — создаем и сразу скрываем из MultiMesh
            if (!_activePlanets.ContainsKey(planetData.Position))
            {
                var planetNode = SpawnPlanet(planetData);
                _activePlanets[planetData.Position] = planetNode;
                
                // Прячем меш мгновенно, но физика и логика уже готовы
                SetDistantPlanetVisible(planetData.Position, false);
            }
                
            // ИНИЦИАЛИЗАЦИЯ (меши, вершины): только если очень близко
            if (dist <= _initRadius)
            {
                var existing = _activePlanets[planetData.Position];
                // The IsInitialized check keeps planets that are already initialized from being
                // initialized again. SpawnPlanet already calls Initialize on new instances.
                if (existing is Planet p && !p.IsInitialized)
                {
                    // Вычисляем ячейку сетки для этой планеты для детерминированной генерации контента
                    var gridCell = new Vector3I(
                        Mathf.FloorToInt(planetData.Position.X / _gridSpacing),
                        Mathf.FloorToInt(planetData.Position.Y / _verticalSpacing),
                        Mathf.FloorToInt(planetData.Position.Z / _gridSpacing)
                    );
                    
                    // Инициализируем планету, передавая её ячейку сетки для фиксированной генерации контента
                    p.Initialize(planetData.Seed.ToString(), isActive: true, gridCell, _gridSpacing);
                }
            }
        }
        
        // 2. Despawn, если игрок ушел
        var toRemove = new List<Vector3>();
        foreach (var kvp in _activePlanets)
        {
            // Any active planet outside this frame's capped visible set is removed, even if it is
            // still inside _spawnRadius.
            if (!neededPositions.Contains(kvp.Key))
            {
                // Мы удаляем реальную планету, возвращая её в общую LOD-сетку!
                // This provides a totally seamless transition since they occupy the exact same position.
                toRemove.Add(kvp.Key);
            }
        }
        
        // Removal happens in a second pass because a Dictionary cannot be modified while it is
        // being enumerated.
        foreach (var pos in toRemove)
        {
            var p = _activePlanets[pos];
            p.QueueFree();
            _activePlanets.Remove(pos);
            
            // Возвращаем низкополигональный меш в LOD-список
            SetDistantPlanetVisible(pos, true);
        }
    }
    
    private Node3D SpawnPlanet(PlanetData planetData)
    {
        var scene = GD.Load<PackedScene>("res://objs/planet.tscn");
        var instance = (Node3D)scene.Instantiate();
        instance.Position = planetData.Position;
        AddChild(instance);
        
        // Инициализируем планету
        if (instance is Planet planet)
        {
            // Вычисляем ячейку сетки для детерминированной генерации контента
            var gridCell = new Vector3I(
                Mathf.FloorToInt(planetData.Position.X / _gridSpacing),
                Mathf.FloorToInt(planetData.Position.Y / _verticalSpacing),
                Mathf.FloorToInt(planetData.Position.Z / _gridSpacing)
            );
            planet.Initialize(planetData.Seed.ToString(), isActive: true, gridCell, _gridSpacing);
        }
        
        return instance;
    }
    
    private PlanetData GeneratePlanetDataForCell(Vector3I gridCell)
    {
        Vector3 position = new Vector3(
            gridCell.X * _gridSpacing, 
            gridCell.Y * _verticalSpacing, 
            gridCell.Z * _gridSpacing
        );

        // Uses the same hash as the LOD coloring and the Planet class, so a cell's seed is
        // identical in every path.
        int seed = HashGridCell(gridCell);
        
        // Создаем данные планеты
        string planetName = $"Planet_{gridCell.X}_{gridCell.Y}_{gridCell.Z}";
        return new PlanetData(position, seed, planetName);
    }
    
    private int HashGridCell(Vector3I cell)
    {
        // UNIFIED HASHING: Use Planet.GenerateSeed to ensure math consistency
        // with the self-generating Planet instances.
        return Planet.GenerateSeed(cell);
    }

    // Ensures planet data exists for a cell (Lazy Initialization)
    private void EnsurePlanetDataForCell(Vector3I cell)
    {
        if (!Global.PlanetsGrid.ContainsKey(cell))
        {
            // If Infinite Mode is ON, we fill the entire space with one planet per cell
            if (_infiniteMode)
            {
                var planetData = GeneratePlanetDataForCell(cell);
                Global.PlanetsGrid[cell] = new List<PlanetData> { planetData };
            }
            else
            {
                // An empty list marks the cell as already checked, so outside infinite mode no
                // planet data is ever created for it.
                Global.PlanetsGrid[cell] = new List<PlanetData>();
            }
        }
    }

    // Оригинальный метод для создания сетки планет (оставляем для совместимости)
    public void GeneratePlanetGrid(int rows, int columns, int stacks, float spacing = 800.0f, float verticalSpacing = 800.0f, Vector3 startPosition = new Vector3())
    {
        _gridSpacing = spacing; // Устанавливаем дистанцию для регулярной сетки
        _verticalSpacing = verticalSpacing; // Устанавливаем вертикальную дистанцию
        // Clearing the grid also drops any data created on demand, so cells are regenerated under
        // the new spacing.
        Global.PlanetsGrid.Clear(); // Очищаем предыдущий список планет
        
        var rng = new RandomNumberGenerator();
        rng.Seed = GLOBAL_SEED; // Устанавливаем глобальный сид для детерминированной генерации
        
        for (int stack = 0; stack < stacks; stack++)
        {
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Вычисляем координаты планеты
                    Vector3 position = startPosition + new Vector3(row * spacing, stack * verticalSpacing, column * spacing);
                    
                    // Генерация сида планеты из генератора с глобальным сидом
                    ulong seedUlong = rng.Randi(); // Random seed for the planet
                    // The mask clears the sign bit, so the seed is always a non-negative int.
                    int uniqueSeed = (int)(seedUlong & 0x7FFFFFFF);
                    
                    // Name based on grid position
                    string uniqueName = $"Planet_{row}_{stack}_{column}";
                    
                    // Создаем данные планеты
                    PlanetData planetData = new PlanetData(position, uniqueSeed, uniqueName);
                    
                    // Добавляем планету в словарь по её ячейке сетки
                    Vector3I gridCell = new Vector3I(
                        Mathf.FloorToInt(position.X / spacing),
                        Mathf.FloorToInt(position.Y / verticalSpacing),
                        Mathf.FloorToInt(position.Z / spacing)
                    );
                    if (!Global.PlanetsGrid.ContainsKey(gridCell)) Global.PlanetsGrid[gridCell] = new List<PlanetData>();
                    Global.PlanetsGrid[gridCell].Add(planetData);
                }
            }
        }
        
        GD.Print($"Planet grid generated. Total Cells = {Global.PlanetsGrid.Count}");
    }
    
    // Метод для полной бесконечной генерации планет в радиусе взгляда камеры
    public void EnableInfiniteMode(float spacing = 800.0f, float verticalSpacing = 800.0f)
    {
        _infiniteMode = true;
        _gridSpacing = spacing;
        _verticalSpacing = verticalSpacing;
        // The grid is cleared because cached cells were keyed by the old spacing.
        Global.PlanetsGrid.Clear(); // Очищаем фиксированную сетку - теперь планеты генерируются динамически
        
        GD.Print("[PlanetManager] ♾️ Infinite mode enabled! Planets generate on-demand.");
        GD.Print($"[PlanetManager] Grid spacing: {_gridSpacing}, Vertical: {_verticalSpacing}");
    }
    
    // Метод для получения информации о планете по ее координатам в сетке
    public PlanetData GetPlanetAtGridCoordinate(Vector3I gridCell)
    {
        EnsurePlanetDataForCell(gridCell);
        
        if (Global.PlanetsGrid.ContainsKey(gridCell) && Global.PlanetsGrid[gridCell].Count > 0)
        {
            // Only the first planet of a cell is returned, even when GeneratePlanetGrid has put
            // several planets into one cell.
            return Global.PlanetsGrid[gridCell][0];
        }
        
        // If still empty after generation (e.g. filtered out), return null
        return null;
    }

    // Новый метод: получить мировую позицию планеты по координатам ячейки сетки
    public Vector3 GetWorldPositionForGridCell(Vector3I gridCell)
    {
        return new Vector3(gridCell.X * _gridSpacing, gridCell.Y * _verticalSpacing, gridCell.Z * _gridSpacing);
    }

    
    // Метод для получения ближайшей активной планеты для захвата камерой
    public Planet? GetNearestActivePlanet(Vector3 position)
    {
        Planet? nearest = null;
        float minDistance = float.MaxValue;
        
        foreach (var kvp in _activePlanets)
        {
            // Entries whose node is no longer a valid instance are skipped.
            if (kvp.Value != null && GodotObject.IsInstanceValid(kvp.Value))
            {
                float distance = position.DistanceTo(kvp.Key);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    // A non-Planet node can still win the distance test, in which case null is
                    // returned.
                    nearest = kvp.Value as Planet;
                }
            }
        }
        
        return nearest;
    }
}

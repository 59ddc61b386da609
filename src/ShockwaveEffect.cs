/*
 * Spawns a one-shot shockwave at this node's position. _Ready derives radius, damage and force
 * from SkillLevel, builds glowing spheres and rays that one parallel tween animates, and plays a
 * sound; the node then frees itself after two seconds. The hit itself runs deferred: it walks the
 * whole scene tree for RigidBody3D nodes and pushes each one inside the radius outward, with extra
 * knockback and damage for Player bodies. SkillLevel and Instigator must be set before the node
 * enters the tree, because _Ready reads them only once.
 */
using Godot;
using System.Collections.Generic;

public partial class ShockwaveEffect : Node3D
{
	// 技能等级 (0=无, 1=1级, 2=2级)
	public int SkillLevel { get; set; } = 1;
	// 施放者
	public Node3D Instigator { get; set; }

	public override void _Ready()
	{
		// 根据等级获取参数
		float radius = 15.0f + (SkillLevel - 1) * 3.0f; // L1: 15m, L2: 18m
		// SkillLevel 0 is not special-cased; it still gives radius 12, damage 5 and force 20.
		float damage = 10.0f + (SkillLevel - 1) * 5.0f; // L1: 10, L2: 15
		float force = 30.0f + (SkillLevel - 1) * 10.0f; // L1: 30, L2: 40

		// 1. 创建视觉效果 (球面扩散)
		CreateVisuals(radius);

		// 2. 伤害与物理效果 (范围内冲击) — deferred, so the spawner has placed the effect first
		Callable.From(() => ApplyEffect(radius, damage, force)).CallDeferred();

		// 3. 音效
		var soundPlayer = new AudioStreamPlayer3D();
		soundPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/shockwave.mp3");
		soundPlayer.VolumeDb = 0.0f; // 最大音量
		soundPlayer.MaxDistance = 100.0f;
		// The player is a child of this node, so any audio still playing after two seconds stops
		// when the node is freed.
		AddChild(soundPlayer);
		soundPlayer.Play();

		// 自动销毁 (音效播完或视觉消失后)
		GetTree().CreateTimer(2.0).Timeout += () => QueueFree();
	}

	/// <summary>
	/// Every mesh is parented here and the tween comes from this node's CreateTween, so both go
	/// away when the node frees itself.
	/// </summary>
	private void CreateVisuals(float radius)
	{
		// 使用紫色 (与技能图标一致)
		Color neonColor = Colors.Purple;

		// 豪华的 3D 特效：核心能量爆发
		// 创建一个球状的粒子场来模拟爆炸
		
		int pCount = 16;
		float duration = 0.5f;

		// 使用 Tween 批量控制，确保所有粒子同步行为
		var tween = CreateTween();
		// In parallel mode every TweenProperty starts at time zero, so all staggering comes from
		// SetDelay.
		tween.SetParallel(true);
		tween.SetEase(Tween.EaseType.Out);
		tween.SetTrans(Tween.TransitionType.Cubic); // 强爆发感

		// 斐波那契球面散布
		for (int i = 0; i < pCount; i++)
		{
			// 1. 球面坐标计算
			float y = 1 - (i / (float)(pCount - 1)) * 2;
			// y steps evenly from 1 to -1 in steps of 2/15, and radiusAtY keeps (x, y, z) on the
			// unit sphere; for example i=0 gives y=1 and a ring of 0, pointing straight up.
			float radiusAtY = Mathf.Sqrt(1 - y * y); // 当前高度的环半径
			float goldenAngle = Mathf.Pi * (3f - Mathf.Sqrt(5f));
			float theta = goldenAngle * i;

			float x = Mathf.Cos(theta) * radiusAtY;
			float z = Mathf.Sin(theta) * radiusAtY;
			Vector3 dir = new Vector3(x, y, z).Normalized();

			// 2. 创建粒子
			var mesh = new MeshInstance3D();
			var sphereMesh = new SphereMesh();
			sphereMesh.Radius = 0.3f;
			sphereMesh.Height = 0.6f;
			mesh.Mesh = sphereMesh;

			var mat = new StandardMaterial3D();
			mat.AlbedoColor = neonColor;
			mat.EmissionEnabled = true;
			mat.Emission = neonColor;
			mat.EmissionEnergyMultiplier = 8.0f; // 更亮
			mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			mesh.SetSurfaceOverrideMaterial(0, mat);

			AddChild(mesh);
			mesh.Position = Vector3.Zero;

			// 3. 动画 (Tween)
			// 爆炸扩散 + 缩放消失
			// 使用 Parallel 让所有动画同时开始
			
			// Pos
			tween.TweenProperty(mesh, "position", dir * radius, duration);
			
			// Scale
			mesh.Scale = Vector3.Zero;
			// With duration 0.5, each sphere grows over 0–0.1 s and shrinks over 0.3–0.45 s while
			// it travels out to the radius over 0–0.5 s.
			tween.TweenProperty(mesh, "scale", Vector3.One, duration * 0.2f); // 快速进
			tween.TweenProperty(mesh, "scale", Vector3.Zero, duration * 0.3f).SetDelay(duration * 0.6f); // 快速出
		}

		// 添加几道光束射线 (装饰)
		int rayCount = 8;
		for(int r=0; r<rayCount; r++)
		{
			var ray = new MeshInstance3D();
			var cyl = new CylinderMesh();
			cyl.TopRadius = 0.02f; 
			cyl.BottomRadius = 0.08f; // 锥形
			cyl.Height = radius * 0.5f;
			ray.Mesh = cyl;
			
			var rMat = new StandardMaterial3D();
			rMat.AlbedoColor = Colors.White;
			rMat.EmissionEnabled = true;
			rMat.Emission = neonColor;
			rMat.EmissionEnergyMultiplier = 10.0f;
			rMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
			ray.SetSurfaceOverrideMaterial(0, rMat);

			AddChild(ray);
			
			// 随机方向
			Vector3 rDir = new Vector3(GD.Randf()-0.5f, GD.Randf()-0.5f, GD.Randf()-0.5f).Normalized();
			
			// 设置朝向
			Vector3 axis = Vector3.Up; 
			// This turns the cylinder's Up axis onto rDir about their cross product. When rDir is
			// parallel to Up the cross is near zero, so only the opposite direction needs a
			// half-turn about Right.
			Vector3 cross = axis.Cross(rDir).Normalized();
			float angle = Mathf.Acos(axis.Dot(rDir));
			
			if (cross.LengthSquared() > 0.001f)
				ray.GlobalRotate(cross, angle);
			else if (axis.Dot(rDir) < 0) // 180度翻转
				ray.GlobalRotate(Vector3.Right, Mathf.Pi);
				
			ray.Position = rDir * (radius * 0.25f); // 从中心一点点外延
			ray.Scale = new Vector3(0,0,0);
			
			// 光束 "伸长" 效果
			tween.TweenProperty(ray, "scale", new Vector3(1, 1, 1), 0.1f).SetDelay(r * 0.05f);
			// Ray r scales in over 0.1 s after r*0.05 s, then flattens X and Z while keeping its
			// length; the last ray (r=7) ends at 0.65 s.
			tween.TweenProperty(ray, "scale", new Vector3(0, 1, 0), 0.2f).SetDelay(0.1f + r*0.05f); // XZ 收缩，原地变细消失
		}
	}

	private void ApplyEffect(float radius, float damage, float force)
	{
		// 不受物理碰撞箱限制，遍历场景中所有刚体
		int hitCount = 0;
		// This is a full tree walk instead of a physics query, so its cost grows with the total
		// node count.
		var tree = GetTree();
		
		// 递归辅助方法获取所有子孙对象
		foreach (var node in GetAllRigidBodies(tree.Root))
		{
			if (node is RigidBody3D rb)
			{
				// 忽略不想处理的对象
				// 1. 排除发射者
				// 2. 排除已失效的对象
				if (rb == Instigator || !GodotObject.IsInstanceValid(rb)) 
					continue;
					
				// Distance is measured to the body's origin, not to its surface.
				float dist = GlobalPosition.DistanceTo(rb.GlobalPosition);
				
				// 仅作用于半径内的对象
				if (dist < radius)
				{
					// 1. 计算方向（从中心向外）
					Vector3 dir = (rb.GlobalPosition - GlobalPosition).Normalized();
					
					// 2. 计算衰减 (越靠近中心越猛，边缘稍弱)
					float strength = (1.0f - (dist / radius));

					// 3. 施加冲力 (按质量缩放)
					float finalForce = force * strength * 20.0f;
					// Strength falls linearly to 0 at the edge. At level 1, a body 5 m away gets
					// strength 2/3 and finalForce 400; multiplying by mass gives every body the
					// same velocity change.
					rb.ApplyCentralImpulse(dir * finalForce * rb.Mass);
					
					hitCount++;
					
					// 4. 对玩家施加击退与伤害
					if (rb is Player otherPlayer)
					{
						otherPlayer.ApplyCombatKnockback(dir * finalForce, damage * strength);
					}
				}
			}
		}
		
		GD.Print($"[Shockwave] Hit {hitCount} objects in radius {radius}");
	}
	
	// 辅助：获取所有刚体 (深度优先遍历)
	System.Collections.Generic.IEnumerable<Node> GetAllRigidBodies(Node root)
	{
		// The check runs before the recursion, so bodies nested under other bodies are also
		// yielded.
		if (root is RigidBody3D) yield return root;
		
		foreach (Node child in root.GetChildren())
		{
			// 递归调用
			foreach (var grandChild in GetAllRigidBodies(child))
				yield return grandChild;
		}
	}
}

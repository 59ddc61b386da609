/*
 * Builds a fixed demo 3D scene when the node starts. _Ready creates a SceneGenerator from the
 * scene tree and this node, then passes an inline JSON array to LoadSceneFromJson. That method
 * makes three generator calls in a set order: load the description, activate the camera, start
 * physics. The camera and physics are therefore only engaged after the entries have been handed
 * over. The JSON holds one scene entry (background, fog, gravity, camera), then lights, helpers,
 * static and dynamic meshes, a group and four boundary walls.
 */
using Godot;
using System.Text.Json;

public partial class Lab : Node3D
{
	/// <summary>
	/// Created in _Ready and reused by every LoadSceneFromJson call. It stays null until _Ready has
	/// run, so calling LoadSceneFromJson before then would throw a NullReferenceException at the
	/// first generator call.
	/// </summary>
	private SceneGenerator _generator;

	/// <summary>
	/// Godot calls _Ready once the node has entered the tree, so GetTree() returns a live tree
	/// here. The generator has to exist before the scene load at the end of this method, which is
	/// why it is built first.
	/// </summary>
	public override void _Ready()
	{
		// 1. Initialize the generator
		_generator = new SceneGenerator(GetTree(),this);
		// Raw string literal holding a JSON array in which each object's "type" selects its kind:
		// scene, light, helper, mesh or group. Colors are decimal integers, e.g. 16711680 is
		// 0xFF0000 and 255 is 0x0000FF. The ground box is 0.5 high at y = -0.25, so if pos is the
		// centre, its top face sits at y = 0. The 5-high walls at y = 2.5 would then span 0 to 5,
		// and at ±10 they line the ground's 20-unit edges. Meshes with motionType "dynamic" start
		// between y = 8 and y = 12 and carry a mass; static ones give none.
		const string json = """
		[
		  {
			"type": "scene",
			"background": 8900331,
			"fog": {
			  "color": 8900331,
			  "near": 10,
			  "far": 100
		    },
			"gravity": {
			  "type": "uniform",
			  "vector": [0, -9.81, 0]
		    },
			"camera": {
			  "position": [5, 20, 5],
			  "lookAt": [0, 0, 0],
			  "fov": 75,
			  "near": 0.1,
			  "far": 1000,
			  "locked": false,
			  "orbitTarget": [0, 0, 0],
			  "orbitEnabled": true
		    }
		  },
		  {
			"type": "light",
			"name": "Main Directional Light",
			"lightType": "directional",
			"color": 16777215,
			"intensity": 1.5,
			"pos": [5, 10, 5],
			"castShadow": true,
			"enabled": true,
			"layer": "main"
		  },
		  {
			"type": "light",
			"name": "Ambient Light",
			"lightType": "ambient",
			"color": 4210752,
			"intensity": 0.4,
			"enabled": true,
			"layer": "main"
		  },
		  {
			"type": "light",
			"name": "Point Light Red",
			"lightType": "point",
			"color": 16711680,
			"intensity": 2,
			"distance": 20,
			"decay": 2,
			"pos": [-5, 3, 0],
			"enabled": true,
			"layer": "main"
		  },
		  {
			"type": "helper",
			"name": "Grid Helper",
			"helperType": "grid",
			"size": 20,
			"divisions": 20,
			"colorCenterLine": 4473924,
			"colorGrid": 8947848,
			"pos": [0, 0, 0],
			"enabled": true,
			"layer": "main"
		  },
		  {
			"type": "helper",
			"name": "Axes Helper",
			"helperType": "axes",
			"size": 5,
			"pos": [0, 0, 0],
			"enabled": true,
			"layer": "main"
		  },
		  {
			"type": "mesh",
			"name": "Ground Plane",
			"shape": {
			  "type": "box",
			  "width": 20,
			  "height": 0.5,
			  "depth": 20
		    },
			"material": {
			  "type": "standard",
			  "color": 5592405,
			  "roughness": 0.8,
			  "metalness": 0.2
		    },
			"pos": [0, -0.25, 0],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"receiveShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.5,
			  "restitution": 0.3
		    }
		  },
		  {
			"type": "mesh",
			"name": "Red Box",
			"shape": {
			  "type": "box",
			  "width": 2,
			  "height": 2,
			  "depth": 2
		    },
			"color": 16711680,
			"pos": [-4, 1, 0],
			"euler": [0, 45, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.3,
			  "restitution": 0.5
		    }
		  },
		  {
			"type": "mesh",
			"name": "Green Sphere",
			"shape": {
			  "type": "sphere",
			  "radius": 1,
			  "widthSegments": 32,
			  "heightSegments": 16
		    },
			"color": 65280,
			"pos": [0, 1, 0],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.4,
			  "restitution": 0.7
		    }
		  },
		  {
			"type": "mesh",
			"name": "Blue Cylinder",
			"shape": {
			  "type": "cylinder",
			  "radiusTop": 0.8,
			  "radiusBottom": 0.8,
			  "height": 3,
			  "radialSegments": 32
		    },
			"color": 255,
			"pos": [4, 1.5, 0],
			"euler": [0, 0, 15],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.3,
			  "restitution": 0.4
		    }
		  },
		  {
			"type": "mesh",
			"name": "Yellow Cone",
			"shape": {
			  "type": "cone",
			  "radius": 1,
			  "height": 2,
			  "radialSegments": 32
		    },
			"color": 16776960,
			"pos": [-4, 1, -4],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.3,
			  "restitution": 0.5
		    }
		  },
		  {
			"type": "mesh",
			"name": "Magenta Torus",
			"shape": {
			  "type": "torus",
			  "radius": 1,
			  "tube": 0.3,
			  "radialSegments": 16,
			  "tubularSegments": 100
		    },
			"color": 16711935,
			"pos": [0, 2, -4],
			"euler": [90, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.2,
			  "restitution": 0.6
		    }
		  },
		  {
			"type": "mesh",
			"name": "Cyan Capsule",
			"shape": {
			  "type": "capsule",
			  "radius": 0.5,
			  "height": 2,
			  "capSegments": 16,
			  "radialSegments": 32
		    },
			"color": 65535,
			"pos": [4, 1, -4],
			"euler": [0, 0, 30],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.3,
			  "restitution": 0.5
		    }
		  },
		  {
			"type": "mesh",
			"name": "Orange Small Box",
			"shape": {
			  "type": "box",
			  "width": 1,
			  "height": 1,
			  "depth": 1
		    },
			"color": 16744448,
			"pos": [-4, 1, 4],
			"euler": [15, 30, 45],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.4,
			  "restitution": 0.4
		    }
		  },
		  {
			"type": "mesh",
			"name": "Purple Tall Cylinder",
			"shape": {
			  "type": "cylinder",
			  "radiusTop": 0.5,
			  "radiusBottom": 0.5,
			  "height": 4,
			  "radialSegments": 32
		    },
			"color": 8388736,
			"pos": [0, 2, 4],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.3,
			  "restitution": 0.5
		    }
		  },
		  {
			"type": "mesh",
			"name": "Pink Plane",
			"shape": {
			  "type": "plane",
			  "width": 3,
			  "height": 3
		    },
			"material": {
			  "type": "standard",
			  "color": 16761035,
			  "roughness": 0.5,
			  "metalness": 0.1,
			  "side": 2
		    },
			"pos": [4, 2, 4],
			"euler": [0, 45, 0],
			"scale": [1, 1, 1],
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.3,
			  "restitution": 0.3
		    }
		  },
		  {
			"type": "mesh",
			"name": "Dynamic Ball 1",
			"shape": {
			  "type": "sphere",
			  "radius": 0.5,
			  "widthSegments": 32,
			  "heightSegments": 16
		    },
			"color": 16711680,
			"pos": [-2, 8, -2],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "dynamic",
			  "mass": 1,
			  "friction": 0.5,
			  "restitution": 0.8
		    }
		  },
		  {
			"type": "mesh",
			"name": "Dynamic Ball 2",
			"shape": {
			  "type": "sphere",
			  "radius": 0.4,
			  "widthSegments": 32,
			  "heightSegments": 16
		    },
			"color": 65280,
			"pos": [0, 10, 0],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "dynamic",
			  "mass": 0.8,
			  "friction": 0.4,
			  "restitution": 0.9
		    }
		  },
		  {
			"type": "mesh",
			"name": "Dynamic Ball 3",
			"shape": {
			  "type": "sphere",
			  "radius": 0.6,
			  "widthSegments": 32,
			  "heightSegments": 16
		    },
			"color": 255,
			"pos": [2, 12, 2],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "dynamic",
			  "mass": 1.2,
			  "friction": 0.3,
			  "restitution": 0.85
		    }
		  },
		  {
			"type": "mesh",
			"name": "Dynamic Box 1",
			"shape": {
			  "type": "box",
			  "width": 1,
			  "height": 1,
			  "depth": 1
		    },
			"color": 16776960,
			"pos": [1, 9, -1],
			"euler": [0, 45, 0],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "dynamic",
			  "mass": 2,
			  "friction": 0.6,
			  "restitution": 0.4
		    }
		  },
		  {
			"type": "mesh",
			"name": "Dynamic Capsule",
			"shape": {
			  "type": "capsule",
			  "radius": 0.3,
			  "height": 1.5,
			  "capSegments": 16,
			  "radialSegments": 32
		    },
			"color": 16711935,
			"pos": [-1, 11, 1],
			"euler": [30, 0, 15],
			"scale": [1, 1, 1],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "dynamic",
			  "mass": 1.5,
			  "friction": 0.4,
			  "restitution": 0.6
		    }
		  },
		  {
			"type": "group",
			"name": "Rotating Group",
			"pos": [6, 3, -6],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"enabled": true,
			"layer": "main"
		  },
		  {
			"type": "mesh",
			"name": "Scaled Box",
			"shape": {
			  "type": "box",
			  "width": 1,
			  "height": 1,
			  "depth": 1
		    },
			"color": 11184810,
			"pos": [-6, 2, 6],
			"euler": [0, 0, 0],
			"scale": [2, 0.5, 3],
			"castShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.5,
			  "restitution": 0.3
		    }
		  },
		  {
			"type": "mesh",
			"name": "Wall 1",
			"shape": {
			  "type": "box",
			  "width": 20,
			  "height": 5,
			  "depth": 0.5
		    },
			"color": 9868950,
			"pos": [0, 2.5, -10],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"receiveShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.4,
			  "restitution": 0.2
		    }
		  },
		  {
			"type": "mesh",
			"name": "Wall 2",
			"shape": {
			  "type": "box",
			  "width": 20,
			  "height": 5,
			  "depth": 0.5
		    },
			"color": 9868950,
			"pos": [0, 2.5, 10],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"receiveShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.4,
			  "restitution": 0.2
		    }
		  },
		  {
			"type": "mesh",
			"name": "Wall 3",
			"shape": {
			  "type": "box",
			  "width": 0.5,
			  "height": 5,
			  "depth": 20
		    },
			"color": 9868950,
			"pos": [-10, 2.5, 0],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"receiveShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.4,
			  "restitution": 0.2
		    }
		  },
		  {
			"type": "mesh",
			"name": "Wall 4",
			"shape": {
			  "type": "box",
			  "width": 0.5,
			  "height": 5,
			  "depth": 20
		    },
			"color": 9868950,
			"pos": [10, 2.5, 0],
			"euler": [0, 0, 0],
			"scale": [1, 1, 1],
			"receiveShadow": true,
			"enabled": true,
			"layer": "main",
			"physics": {
			  "motionType": "static",
			  "friction": 0.4,
			  "restitution": 0.2
		    }
		  }
		]
		""";


		// The description mixes two mesh forms: a full "material" object (Ground Plane, Pink
		// Plane) and a bare top-level "color" (all other meshes). The "Rotating Group" entry
		// carries only a transform, and no entry in this list names it as a parent.
		LoadSceneFromJson(json);
	}

	/// <summary>
	/// Public so other code can load a different description later. It reuses the single generator
	/// built in _Ready, so it must not be called before _Ready has run. Keep the three calls in
	/// this order: camera activation and physics start come only after the JSON has been passed in.
	/// </summary>
	public void LoadSceneFromJson(string json)
	{
		// Lab does no parsing itself; the whole JSON string goes to the generator unchanged.
		_generator.LoadFromJson(json);
		// Runs after loading; the camera settings for this scene are in the JSON's first entry.
		_generator.ActivateCamera();
		// Last step, taken once every entry, including the dynamic bodies and their masses, has
		// been passed to the generator.
		_generator.StartPhysics();
	}
}

// Plays the engine's part for one scene: a camera with a MoodMachine and a base mood added from
// code, and a MoodTrigger zone with a masked mood. The camera steps into the zone, stays, and steps
// out again, and each frame prints what the renderer was asked to draw.
using System;
using System.Linq;
using UnityEngine;

static Mood NewMood(bool masked)
{
    var mood = ScriptableObject.CreateInstance<Mood>();
    mood.lut = new Texture3D(16, 16, 16, TextureFormat.RGBA32, false);
    mood.mask = masked ? new Texture2D(256, 256) : null;
    return mood;
}

var cameraObject = new GameObject("Camera");
var camera = cameraObject.AddComponent<Camera>();
var machine = cameraObject.AddComponent<MoodMachine>();
machine.moodMachineShader = Shader.Find("Hidden/MoodMachine");

var zone = new GameObject("Zone");
zone.transform.position = new Vector3(5f, 0f, 0f);
zone.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
var trigger = zone.AddComponent<MoodTrigger>();
trigger.mood = NewMood(true);
trigger.depth = 1;
trigger.fadeTime = 1f;

machine.enabled = true;
trigger.enabled = true;
machine.AddMood(NewMood(false), 0.5f, 0);

Time.deltaTime = 0.25f;
for (int frame = 0; frame < 14; frame++)
{
    float x = frame >= 2 && frame < 8 ? 5f : 0f;
    cameraObject.transform.position = new Vector3(x, 0f, 0f);
    trigger.SendMessage("FixedUpdate");
    MonoBehaviour.StepCoroutines();
    camera.Render();

    var intensities = Graphics.lastMaterial.GetVector("_LUTIntensities");
    var keywords = Graphics.lastMaterial.shaderKeywords.Where(k => k != null);
    Console.WriteLine($"frame {frame,2}  camera x {x}  pass {Graphics.lastPass}  intensities {intensities.x:0.00} {intensities.y:0.00}  keywords {string.Join(" ", keywords)}");
}

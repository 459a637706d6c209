using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

// The engine stand-in keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MoodTests
{
    private readonly GameObject cameraObject = new GameObject("Camera");
    private readonly Camera camera;
    private readonly MoodMachine machine;

    /// <summary>
    /// xUnit builds a new instance for each test, so no camera or machine is shared. The machine is
    /// enabled last, after its shader is set, because setting enabled sends OnEnable.
    /// </summary>
    public MoodTests()
    {
        camera = cameraObject.AddComponent<Camera>();
        machine = cameraObject.AddComponent<MoodMachine>();
        machine.moodMachineShader = Shader.Find("Hidden/MoodMachine");
        machine.enabled = true;
    }

    private static Mood NewMood(bool masked = false)
    {
        var mood = ScriptableObject.CreateInstance<Mood>();
        mood.lut = new Texture3D(16, 16, 16, TextureFormat.RGBA32, false);
        mood.mask = masked ? new Texture2D(8, 8) : null;
        return mood;
    }

    /// <summary>
    /// Returns null when the render ended in a plain copy rather than a graded blit.
    /// </summary>
    private Material Render()
    {
        camera.Render();
        return Graphics.lastMaterial;
    }

    /// <summary>
    /// A plain copy is a Blit with no material and the default pass of -1. A lastPass of null would
    /// mean nothing was drawn at all, and that also fails here.
    /// </summary>
    private void AssertCopied()
    {
        camera.Render();
        Assert.Null(Graphics.lastMaterial);
        Assert.Equal(-1, Graphics.lastPass);
    }

    [Fact]
    public void GradesActiveMoodsInDepthOrderAndCopiesWithout()
    {
        Mood masked = NewMood(true), plain = NewMood();
        var high = machine.AddMood(masked, 0.5f, 2);
        var low = machine.AddMood(plain, 0.8f, 1);

        // The asserted passes across these tests equal the drawn slot count minus one: one slot
        // gives 0, two give 1, three give 2 and four give 3.
        var material = Render();
        Assert.Equal(1, Graphics.lastPass);
        // Slots follow depth, not the order of adding. The plain mood at depth 1 takes slot 0 with
        // its mask off, and the masked mood at depth 2 takes slot 1. Unused slots stay null.
        Assert.Equal(new[] {"LUT_0_MASK_OFF", "LUT_1_MASK_ON", null, null}, material.shaderKeywords);
        Assert.Same(plain.lut, material.GetTexture("_LUTTexture0"));
        Assert.Same(masked.lut, material.GetTexture("_LUTTexture1"));
        Assert.Same(masked.mask, material.GetTexture("_LUTMask1"));
        Assert.Equal(new Vector4(0.8f, 0.5f, 0f, 0f), material.GetVector("_LUTIntensities"));

        // Outside play mode the same moods are expected to give only a copy.
        Application.isPlaying = false;
        try
        {
            AssertCopied();
        }
        finally
        {
            Application.isPlaying = true;
        }

        high.Destroy();
        low.Destroy();
        AssertCopied();
    }

    [Fact]
    public void DisablesItselfAndCopiesWithoutShaderOrSupport()
    {
        machine.AddMood(NewMood(), 1f);
        // Clearing the shader after enabling is expected to make the machine copy and disable
        // itself on the next render.
        machine.moodMachineShader = null;
        AssertCopied();
        Assert.False(machine.enabled);

        machine.moodMachineShader = Shader.Find("Hidden/MoodMachine");
        machine.enabled = true;
        SystemInfo.supports3DTextures = false;
        try
        {
            AssertCopied();
            Assert.False(machine.enabled);
        }
        finally
        {
            SystemInfo.supports3DTextures = true;
        }
    }

    [Fact]
    public void MoodInstanceIsDrawnOnlyWithMoodAndIntensity()
    {
        Mood first = NewMood(), second = NewMood();
        // Neither instance should be drawn yet: one has zero intensity and the other has no mood.
        var a = machine.AddMood(first, 0f);
        var b = machine.AddMood(null, 1f, 1);
        AssertCopied();

        a.intensity = 0.5f;
        Render();
        Assert.Equal(0, Graphics.lastPass);

        b.mood = second;
        Render();
        Assert.Equal(1, Graphics.lastPass);

        a.Destroy();
        var material = Render();
        Assert.Equal(0, Graphics.lastPass);
        Assert.Same(second.lut, material.GetTexture("_LUTTexture0"));

        b.mood = null;
        AssertCopied();
    }

    [Fact]
    public void SlotsKeepTheLowestDepthsWithinTheLimit()
    {
        Mood deep = NewMood(), shallow = NewMood(), middle = NewMood();
        var deepInstance = machine.AddMood(deep, 1f, 3);
        machine.AddMood(shallow, 1f, 1);
        machine.AddMood(middle, 1f, 2);
        // A limit of 2 keeps depths 1 and 2 and drops depth 3.
        machine.moodCountLimit = 2;

        var material = Render();
        Assert.Equal(1, Graphics.lastPass);
        Assert.Same(shallow.lut, material.GetTexture("_LUTTexture0"));
        Assert.Same(middle.lut, material.GetTexture("_LUTTexture1"));

        machine.moodCountLimit = 4;
        Render();
        Assert.Equal(2, Graphics.lastPass);

        // The new depth takes effect on the next render without the mood being added again.
        deepInstance.depth = 0;
        Assert.Same(deep.lut, Render().GetTexture("_LUTTexture0"));

        machine.AddMood(NewMood(), 1f, 4);
        machine.AddMood(NewMood(), 1f, 5);
        // Five moods with a limit of 5 still give pass 3, so drawing stops at four slots, matching
        // the four keyword entries.
        machine.moodCountLimit = 5;
        Render();
        Assert.Equal(3, Graphics.lastPass);
    }

    [Fact]
    public void LutResolutionSetsTheSamplingValues()
    {
        machine.AddMood(NewMood(), 1f);
        machine.lutResolution = 32;
        try
        {
            var material = Render();
            // With 32 texels the scale is (32 - 1) / 32 and the offset is 0.5 / 32 = 1/64.
            Assert.Equal(31f / 32f, material.GetFloat("_LUTScale"));
            Assert.Equal(1f / 64f, material.GetFloat("_LUTOffset"));
        }
        finally
        {
            machine.lutResolution = 16;
        }
    }

    [Fact]
    public void DeserializedInstanceIsLinkedOnEnable()
    {
        var mood = NewMood();
        machine.enabled = false;
        // The instance is made without running a constructor, as deserialization would make it,
        // and its private fields are set by reflection. It is expected to draw only after the
        // machine is enabled again.
        var instance = (MoodMachine.MoodInstance) Activator.CreateInstance(typeof(MoodMachine.MoodInstance), true);
        foreach (var (field, value) in new (string, object)[] {("mmRef", machine), ("_mood", mood), ("_intensity", 0.7f)})
            typeof(MoodMachine.MoodInstance).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(instance, value);
        machine.globalMoods.Add(instance);

        machine.enabled = true;
        var material = Render();
        Assert.Same(mood.lut, material.GetTexture("_LUTTexture0"));
        Assert.Equal(0.7f, material.GetVector("_LUTIntensities").x);
    }

    private MoodTrigger NewTrigger(Mood mood)
    {
        var zone = new GameObject("Zone");
        zone.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
        var trigger = zone.AddComponent<MoodTrigger>();
        trigger.moodMachine = machine;
        trigger.mood = mood;
        trigger.intensity = 0.5f;
        trigger.fadeTime = 1f;
        return trigger;
    }

    /// <summary>
    /// Runs one frame in the order the example uses and returns the slot 0 intensity, or 0 when the
    /// frame was only copied.
    /// </summary>
    private float StepFrame(Vector3 cameraPosition, MoodTrigger trigger)
    {
        cameraObject.transform.position = cameraPosition;
        trigger.SendMessage("FixedUpdate");
        MonoBehaviour.StepCoroutines();
        var material = Render();
        return material == null ? 0f : material.GetVector("_LUTIntensities").x;
    }

    [Fact]
    public void TriggerFadesInOnEnteringAndOutOnLeaving()
    {
        Vector3 inside = new Vector3(0f, 0f, 0f), outside = new Vector3(5f, 0f, 0f);
        cameraObject.transform.position = outside;
        var trigger = NewTrigger(NewMood());
        trigger.enabled = true;
        Assert.True(trigger.GetComponent<Collider>().isTrigger);
        AssertCopied();

        // Steps of 0.1875 overshoot the intensity of 0.5 on the third frame, which is clamped.
        Time.deltaTime = 0.375f;
        var fadeIn = new List<float>();
        for (int i = 0; i < 4; i++)
            fadeIn.Add(StepFrame(inside, trigger));
        Assert.Equal(new[] {0.1875f, 0.375f, 0.5f, 0.5f}, fadeIn);

        var fadeOut = new List<float>();
        for (int i = 0; i < 2; i++)
            fadeOut.Add(StepFrame(outside, trigger));
        // Fading out subtracts 0.1875 per frame: 0.5 becomes 0.3125, then 0.125. The next step
        // would go below zero, so the third frame outside is expected to draw nothing.
        Assert.Equal(new[] {0.3125f, 0.125f}, fadeOut);
        StepFrame(outside, trigger);
        Assert.Equal(-1, Graphics.lastPass);
    }

    [Fact]
    public void TriggerEnabledInsideStartsFullFollowsEditsAndDropsOnDisable()
    {
        cameraObject.transform.position = new Vector3(0f, 0f, 0f);
        var trigger = NewTrigger(NewMood());
        trigger.enabled = true;
        // A trigger enabled with the camera already inside starts at its full intensity without
        // fading in.
        Assert.Equal(0.5f, Render().GetVector("_LUTIntensities").x);

        var edited = NewMood(true);
        trigger.mood = edited;
        trigger.intensity = 0.25f;
        // The mood and intensity edits only reach the drawn instance through UpdateInstance.
        trigger.UpdateInstance();
        var material = Render();
        Assert.Same(edited.lut, material.GetTexture("_LUTTexture0"));
        Assert.Equal(0.25f, material.GetVector("_LUTIntensities").x);

        trigger.enabled = false;
        AssertCopied();
    }

    [Fact]
    public void ContentsEqualComparesInOrderAndLength()
    {
        var list = new List<int> {1, 2};
        // Equal lists must match both in order and in length.
        Assert.True(list.ContentsEqual(new List<int> {1, 2}));
        Assert.False(list.ContentsEqual(new List<int> {2, 1}));
        Assert.False(list.ContentsEqual(new List<int> {1, 2, 3}));
    }
}

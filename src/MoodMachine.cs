/*
 * Blends up to four lookup-texture moods into a camera's image. Each MoodInstance joins its
 * machine's instances list once it has both a mood and a positive intensity, leaves when either
 * goes away, and sets the shared dirty flag. On the next frame rendered in play mode the machine
 * re-sorts that list by depth, keeps as many as the limit allows, and passes their textures, masks
 * and intensities to a material. The number kept chooses the shader pass; with none the image is
 * copied unchanged. OnEnable runs ProcessDeserialized so instances restored from serialized data
 * join their machines.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof (Camera))]
[AddComponentMenu("Image Effects/Mood Machine")]
[ExecuteInEditMode]
public class MoodMachine : MonoBehaviour
{
    public Shader moodMachineShader;

    public List<MoodInstance> globalMoods = new List<MoodInstance>();

    /// <summary>
    /// Number of filled slots at the front of activeInstances; it also picks the shader pass.
    /// </summary>
    private int activeInstanceCount;

    /// <summary>
    /// Set whenever membership, depth or the limit changes; UpdateActiveInstances runs only while
    /// it is set and clears it.
    /// </summary>
    private bool dirty;

    private Material moodMachineMaterial;

    /// <summary>
    /// Instances with a mood and positive intensity, put in depth order at each rebuild;
    /// MoodInstance adds and removes itself here.
    /// </summary>
    private List<MoodInstance> instances = new List<MoodInstance>();

    /// <summary>
    /// Sized for four because the shader takes four intensities and four LUT slots; a
    /// moodCountLimit above four is held to this array's length.
    /// </summary>
    private MoodInstance[] activeInstances = new MoodInstance[4];
    
    [SerializeField]
    private int _lutResolution = 16;

    [SerializeField]
    private int _moodCountLimit = 4;

    public int lutResolution
    {
        get { return _lutResolution; }
        // Also pushed to LookupTexture.resolution; OnEnable repeats this so the stored value is
        // applied after loading.
        set
        {
            _lutResolution = value;
            LookupTexture.resolution = value;
        }
    }

    public int moodCountLimit
    {
        get { return _moodCountLimit; }
        // Only a real change marks the machine dirty, so setting the same limit again costs no
        // rebuild.
        set
        {
            if (value != _moodCountLimit)
                dirty = true;
            _moodCountLimit = value;
        }
    }

    /// <summary>
    /// The initializer runs mood, then intensity, then depth. With AddMood(m, 0.5f) the mood setter
    /// sees intensity 0 and does not register, then the intensity setter sees a mood and adds the
    /// instance; with intensity 0 it stays out of the list until raised.
    /// </summary>
    public MoodInstance AddMood(Mood mood = null, float intensity = 0f, int depth = 0)
    {
        return new MoodInstance(this) {mood = mood, intensity = intensity, depth = depth};
    }

    private void OnEnable()
    {
        // Registers instances queued by the private constructor, which hold a mood and intensity
        // but were never added through the setters.
        MoodInstance.ProcessDeserialized();
        LookupTexture.resolution = lutResolution;
    }

    private void OnDisable()
    {
        HistoGen.Dispose();
        if (moodMachineMaterial != null)
        {
            // CheckResources makes a new one on the next frame after the machine is enabled again.
            DestroyImmediate(moodMachineMaterial);
            moodMachineMaterial = null;
        }
    }

    [ImageEffectTransformsToLDR]
    private void OnRenderImage(RenderTexture source, RenderTexture target)
    {
        // Outside play mode, or without a usable shader, the frame is passed through unchanged.
        if (CheckResources() && Application.isPlaying)
        {
            SetShaderParameters();

            if (activeInstanceCount > 0)
            {
                // Passes are indexed by mood count minus one, so three active moods use pass 2.
                Graphics.Blit(source, target, moodMachineMaterial, activeInstanceCount - 1);
            }
            else
            {
                Graphics.Blit(source, target);
            }
        }
        else
        {
            Graphics.Blit(source, target);
        }
    }

    private bool CheckResources()
    {
        if (moodMachineShader == null)
        {
            Debug.LogWarning("MoodMachine shader not set!");
            enabled = false;
            return false;
        }

        // The lookups need 3D textures, so a platform without them disables the effect instead of
        // rendering.
        if (!moodMachineShader.isSupported || !SystemInfo.supportsImageEffects || !SystemInfo.supports3DTextures)
        {
            Debug.LogWarning("MoodMachine is not supported on this platform :(");
            enabled = false;
            return false;
        }

        if (moodMachineMaterial == null)
        {
            // HideAndDontSave keeps this runtime material out of the hierarchy and out of saved
            // scenes.
            moodMachineMaterial = new Material(moodMachineShader) {hideFlags = HideFlags.HideAndDontSave};
        }
        return true;
    }

    private void SetShaderParameters()
    {
        if (dirty)
            UpdateActiveInstances();
        // Slots beyond activeInstanceCount keep intensity 0 and a null keyword.
        var intensities = new float[4];
        var keywords = new string[4];
        for (int i = 0; i < activeInstanceCount; i++)
        {
            var instance = activeInstances[i];

            // Property names carry the slot index, so slot 2 sets _LUTTexture2 and keyword
            // LUT_2_MASK_ON or LUT_2_MASK_OFF.
            moodMachineMaterial.SetTexture("_LUTTexture" + i, instance.mood.lut);
            if (instance.mood.mask != null)
            {
                moodMachineMaterial.SetTexture("_LUTMask" + i, instance.mood.mask);
                keywords[i] = "LUT_" + i + "_MASK_ON";
            }
            else
            {
                keywords[i] = "LUT_" + i + "_MASK_OFF";
            }

            intensities[i] = instance.intensity;
        }

        LookupTexture.SetShaderProperties(moodMachineMaterial);
        moodMachineMaterial.SetVector("_LUTIntensities", new Vector4(intensities[0], intensities[1], intensities[2], intensities[3]));
        moodMachineMaterial.shaderKeywords = keywords;
    }

    private void UpdateActiveInstances()
    {
        // Clears the previous slots so instances dropped from the list are no longer referenced
        // here.
        for (int i = 0; i < activeInstanceCount; i++)
        {
            activeInstances[i] = null;
        }
        
        // Ascending depth puts the lowest depth in slot 0; List.Sort is not stable, so equal
        // depths have no fixed order.
        instances.Sort(MoodInstance.comparer);

        int limit = Mathf.Min(moodCountLimit, activeInstances.Length);
        if (instances.Count > limit)
        {
            Debug.Log("MoodMachine: There are too many moods active at the same time. Some of them will be clipped.");
        }
        
        // With six registered moods and a limit of 4, the four lowest depths are kept and the rest
        // wait until others leave.
        activeInstanceCount = Mathf.Min(instances.Count, limit);
        for (int i = 0; i < activeInstanceCount; i++)
        {
            activeInstances[i] = instances[i];
        }

        dirty = false;
    }

    [System.Serializable]
    public class MoodInstance
    {
        [SerializeField]
        private MoodMachine mmRef;

        [SerializeField]
        private Mood _mood;

        [SerializeField]
        private float _intensity;

        [SerializeField]
        private int _depth;

        /// <summary>
        /// Tracks membership in mmRef.instances so each instance is added or removed only once.
        /// </summary>
        private bool inList;

        public static readonly MoodInstanceComparer comparer = new MoodInstanceComparer();

        public Mood mood
        {
            get { return _mood; }
            // Registration needs a non-null mood and an intensity above zero; the check reads the
            // current intensity before the new mood is stored.
            set
            {
                if (value == null)
                {
                    if (inList)
                    {
                        mmRef.instances.Remove(this);
                        mmRef.dirty = true;
                        inList = false;
                    }
                }
                else
                {
                    if (!inList && intensity > 0f)
                    {
                        mmRef.instances.Add(this);
                        mmRef.dirty = true;
                        inList = true;
                    }
                }
                _mood = value;
            }
        }

        public float intensity
        {
            get { return _intensity; }
            // Zero or negative intensity takes the instance out of the blend; a positive value
            // adds it back only if a mood is set.
            set
            {
                if (value <= 0)
                {
                    if (inList)
                    {
                        mmRef.instances.Remove(this);
                        mmRef.dirty = true;
                        inList = false;
                    }
                }
                else
                {
                    if (!inList && mood != null)
                    {
                        mmRef.instances.Add(this);
                        mmRef.dirty = true;
                        inList = true;
                    }
                }
                _intensity = value;
            }
        }

        public int depth
        {
            get { return _depth; }
            // Depth changes leave membership alone but change order, so they still force a
            // re-sort.
            set
            {
                if (value != _depth)
                    mmRef.dirty = true;
                _depth = value;
            }
        }

        /// <summary>
        /// Queues the instance so the next ProcessDeserialized can register it.
        /// </summary>
        private MoodInstance()
        {
            deserialized.Add(this);
        }

        public MoodInstance(MoodMachine mmRef)
        {
            if (mmRef == null)
            {
                Debug.LogError("Provided MoodMachine cannot be null.");
            }
            this.mmRef = mmRef;
        }

        /// <summary>
        /// Takes the instance out of the machine's list at once; setting intensity or mood again
        /// can add it back.
        /// </summary>
        public void Destroy()
        {
            mmRef.instances.Remove(this);
            mmRef.dirty = true;
            inList = false;
        }

        private static List<MoodInstance> deserialized = new List<MoodInstance>();
        /// <summary>
        /// The queue is static and shared by all machines; each entry goes to its own mmRef, and
        /// the queue is emptied afterwards.
        /// </summary>
        public static void ProcessDeserialized()
        {
            foreach (var instance in deserialized)
            {
                if (instance.intensity > 0f && instance.mood != null && !instance.inList)
                {
                    instance.mmRef.instances.Add(instance);
                    instance.mmRef.dirty = true;
                    instance.inList = true;
                }
            }
            deserialized.Clear();
        }

        public class MoodInstanceComparer : IComparer<MoodInstance>
        {
            public int Compare(MoodInstance x, MoodInstance y)
            {
                // Orders by depth only, lower first.
                return x._depth < y._depth ? -1 : (x._depth == y._depth ? 0 : 1);
            }
        }
    }
}

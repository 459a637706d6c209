using UnityEngine;

/// <summary>
/// One colour-grading look: a 3D lookup texture and an optional screen mask that limits where it
/// applies. Created from the editor's Create menu and handed to MoodMachine.AddMood or a MoodTrigger.
/// </summary>
[CreateAssetMenu]
public class Mood : ScriptableObject
{
    public Texture3D lut;

    public Texture2D mask;
}

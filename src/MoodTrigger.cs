/*
 * Drives one mood on a MoodMachine from a box volume: when triggerObject's position enters the
 * collider bounds the mood fades up to intensity, and when it leaves it fades to zero. Presence is
 * polled in FixedUpdate, and the instance made in OnEnable is dropped from the blend in OnDisable.
 */
using System.Collections;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof (BoxCollider))]
public class MoodTrigger : MonoBehaviour
{
    public MoodMachine moodMachine;

    public Mood mood;

    public int depth;

    public float intensity = 1f;

    public float fadeTime = 3f;

    public GameObject triggerObject;

    private MoodMachine.MoodInstance instance;

    private bool inside;

    private void OnEnable()
    {
        if (moodMachine == null)
        {
            moodMachine = FindObjectOfType(typeof (MoodMachine)) as MoodMachine;
        }
        if (triggerObject == null)
        {
            // Without a set object, the machine's own GameObject, which carries the camera, is
            // tested against the volume.
            triggerObject = moodMachine.gameObject;
        }

        if (!GetComponent<Collider>().isTrigger)
        {
            GetComponent<Collider>().isTrigger = true;
        }

        // Starting inside gives full intensity at once; outside, the instance exists with
        // intensity 0 and stays out of the blend.
        if (GetComponent<Collider>().bounds.Contains(triggerObject.transform.position))
        {
            inside = true;
            instance = moodMachine.AddMood(mood, intensity, depth);
        }
        else
        {
            inside = false;
            instance = moodMachine.AddMood(mood, 0f, depth);
        }
    }

    private void OnDisable()
    {
        if (instance != null)
        {
            // Zero intensity removes the instance from the machine's list.
            instance.intensity = 0f;
            instance = null;
        }
    }

    private void FixedUpdate()
    {
        if (GetComponent<Collider>().bounds.Contains(triggerObject.transform.position))
        {
            if (!inside)
            {
                inside = true;
                StartCoroutine(FadeIn());
            }
        }
        else
        {
            if (inside)
            {
                inside = false;
                StartCoroutine(FadeOut());
            }
        }
    }

    private IEnumerator FadeIn()
    {
        while (inside && instance.intensity < intensity)
        {
            yield return null;
            // Each step adds intensity*deltaTime/fadeTime, so intensity 1 with fadeTime 3 rises
            // about 0.33 per second; leaving stops the loop and the fade-out continues from the
            // value reached.
            instance.intensity += intensity*(Time.deltaTime/fadeTime);
        }
        // The last step can overshoot, so the value is clamped to the target.
        if (instance.intensity > intensity)
        {
            instance.intensity = intensity;
        }
    }

    private IEnumerator FadeOut()
    {
        while (!inside && instance.intensity > 0f)
        {
            yield return null;
            instance.intensity -= intensity*(Time.deltaTime/fadeTime);
        }
        if (instance.intensity < 0f)
        {
            instance.intensity = 0f;
        }
    }

    public void UpdateInstance()
    {
        instance.mood = mood;
        instance.depth = depth;
        // Intensity is copied only while inside, so a trigger whose volume is empty of the object
        // stays faded out.
        if (inside)
        {
            instance.intensity = intensity;
        }
    }
}

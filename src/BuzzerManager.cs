/*
 * Runs a single on-screen buzzer as a four-state machine, reached through the static Instance.
 * Buzz checks a press: it always shakes the camera and plays the sound, then returns true only
 * while active, and turns a press while inactive into a timed punishment. actualBuzz then records
 * the buzz. Activate and Deactivate raise or lower the top panel and switch the screen colour, and
 * PunishmentOver returns to active or inactive, whichever activity currently says.
 */
using System;
using MilkShake;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class BuzzerManager : MonoBehaviour
{
    [SerializeField] private Shaker shaker;
    [SerializeField] private ShakeParameters shakeData;
    public static BuzzerManager Instance { get; private set; }
    [SerializeField] private PunishTimer timer;
    [SerializeField] private float yOffset = 30;
    [SerializeField] private RectTransform top;
    [SerializeField] private bool activity;
    private float upY;
    [SerializeField] private GameObject geschafft;
    [SerializeField] private float punishTime = 2;
    [SerializeField] private Button buzzerButton;

    public enum State
    {
        inactive,
        active,
        buzzed,
        punished
    }

    private State state;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The raised position is read once here, so the top must start in its up position; Deactivate
    /// then greys the screen, with activity set first so it does not return at once.
    /// </summary>
    public void Start()
    {
        upY = top.position.y;

        // Makes sure a ColorAdjustments override exists before Deactivate writes its saturation.
        if (!volume.profile.TryGet(out colorAdjustments)) colorAdjustments = volume.profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);

        activity = true;
        Deactivate();
    }

    [SerializeField] UnityEngine.Rendering.Volume volume;
    UnityEngine.Rendering.Universal.ColorAdjustments colorAdjustments;

    public bool Buzz()
    {
        // The integer overload excludes 101, so the value passed is 0 to 100.
        shaker.Shake(shakeData, Random.Range(0, 101));
        ehhh.pitch = Random.Range(0.9f, 2f);
        ehhh.Play();
        if (state == State.buzzed)
            return false;
        if (state == State.punished)
            return false;
        // A press while inactive costs punishTime seconds, during which further presses are
        // refused.
        if (state == State.inactive)
        {
            state = State.punished;
            timer.StartTimer(punishTime);
            return false;
        }

        return true;
    }

    [SerializeField] AudioSource ehhh;

    public void actualBuzz()
    {
        state = State.buzzed;
        top.position = new Vector2(top.position.x, upY - yOffset);
        geschafft.SetActive(true);
    }

    public void PunishmentOver()
    {
        // If Activate ran during the punishment, it left state untouched, so this is where the
        // buzzer becomes usable.
        state = activity ? State.active : State.inactive;
    }

    public void Activate()
    {
        if (activity)
            return;
        activity = true;
        if (state != State.punished)
            state = State.active;
        top.position = new Vector2(top.position.x, upY);
        colorAdjustments.saturation.value = 0;
    }

    public void Deactivate()
    {
        if (!activity)
            return;
        activity = false;
        state = State.inactive;
        geschafft.SetActive(false);
        top.position = new Vector2(top.position.x, upY - yOffset);
        // Lowers the top by yOffset, so upY 500 and yOffset 30 put it at 470, and drops saturation
        // to -90, close to grey.
        colorAdjustments.saturation.value = -90;
    }

    public Button GetButton()
    {
        return buzzerButton;
    }
}

using UnityEngine;

/// <summary>
/// Counts a penalty down and then tells the buzzer that it is over.
/// </summary>
public class PunishTimer : MonoBehaviour
{
    private float timeLeft;

    public void StartTimer(float seconds)
    {
        timeLeft = seconds;
    }

    private void Update()
    {
        if (timeLeft <= 0)
            return;
        timeLeft -= Time.deltaTime;
        if (timeLeft <= 0)
            BuzzerManager.Instance.PunishmentOver();
    }
}

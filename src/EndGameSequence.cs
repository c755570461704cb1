/*
 * Plays the end-of-game sequence as a single coroutine started from Start. It resets the panels,
 * starts music, records achievements and stats, fades out the loading screen, and then scrolls the
 * ScrollRect to the bottom. While it scrolls, four DOTween sequences fade comic panels in on their
 * own timers. After the scroll and a wait, it fades this object's CanvasGroup and shows the
 * credits, whose callback returns to the main menu.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Derelicts
{
public class EndGameSequence : MonoBehaviour
{
    public float fadeInTime;
    public float scrollDuration;

    public float panelFadeInTime;
    public float panelFadeOutTime;
    public float speechBubbleTimeOffset;
    public float waitAfterScrollTime;
    public float endSequenceFadeOutTime;
    public float waitBeforeCreditsTime;
    /// <summary>
    /// Panel times are in seconds, counted from the moment the scroll starts, because all the
    /// sequences are built right after the fadeInTime wait.
    /// </summary>
    public float panel1Time;
    public float panel1Duration;
    public float panel2Time;
    public float panel2Duration;
    public float panel3Time;
    public float panel4Time;

    public ScrollRect scrollRect;
    public CanvasGroup panel1;
    public CanvasGroup panel2;
    public CanvasGroup panel3;
    public CanvasGroup panel4;
    public CreditsPanel creditsPanel;

    private void Start()
    {
        StartCoroutine(EndSequence());
    }

    private IEnumerator EndSequence()
    {
        panel1.alpha = 0f;
        panel2.alpha = 0f;
        panel3.alpha = 0f;
        panel4.alpha = 0f;

        AudioManager.Instance.PlayRandomMusic(GameManager.Config.mainMenuMusic, 2f);

        GameManager.Achievements.UnlockAchievement("ACH_FINISH_GAME");
        // A hardcore win increments only the hardcore stat; every other mode increments
        // NumGamesWon.
        if (GameManager.SaveManager.SaveMode == SaveMode.Hardcore)
        {
            GameManager.Achievements.UnlockAchievement("ACH_FINISH_GAME_HARDCORE");
            GameManager.Achievements.IncrementStat("NumGamesWonHardcore", 1);
        }
        else
        {
            GameManager.Achievements.IncrementStat("NumGamesWon", 1);
        }

        if (GameManager.State.NumOutOfEnergy == 0)
        {
            GameManager.Achievements.UnlockAchievement("ACH_NEVER_OUT_OF_ENERGY");
        }

        if (GameManager.State.NumRetreats == 0)
        {
            GameManager.Achievements.UnlockAchievement("ACH_NO_RETREAT");
        }

        GameSceneManager.Instance.ShowLoadingScreen(false, null, fadeInTime);

        // This waits out the same fadeInTime that was passed to the loading screen before
        // scrolling begins.
        yield return new WaitForSeconds(fadeInTime);

        // A vertical normalized position of 0 is the bottom of the ScrollRect.
        var scrollTween = scrollRect.DOVerticalNormalizedPos(0f, scrollDuration).SetEase(Ease.InOutSine);

        //create tweens for the panels
        var p1speech = panel1.transform.GetChild(0).GetComponent<CanvasGroup>();
        var p1Seq = DOTween.Sequence();
        p1Seq.AppendInterval(panel1Time);
        p1Seq.Append(panel1.DOFade(1, panelFadeInTime));
        p1Seq.AppendInterval(panel1Duration);
        p1Seq.Append(panel1.DOFade(0, panelFadeOutTime));
        // The bubble fades in an offset after the panel starts to appear. It starts fading out the
        // same offset before the panel does. For example, with time 2, fade-in 1, duration 4 and
        // offset 0.5, the panel is visible from 3 to 7 and the bubble fades out at 6.5.
        p1Seq.Insert(panel1Time + speechBubbleTimeOffset, p1speech.DOFade(1, panelFadeInTime));
        p1Seq.Insert(panel1Time + panelFadeInTime + panel1Duration - speechBubbleTimeOffset, p1speech.DOFade(0, panelFadeInTime));

        var p2speech = panel2.transform.GetChild(0).GetComponent<CanvasGroup>();
        var p2Seq = DOTween.Sequence();
        p2Seq.AppendInterval(panel2Time);
        p2Seq.Append(panel2.DOFade(1, panelFadeInTime));
        p2Seq.AppendInterval(panel2Duration);
        p2Seq.Append(panel2.DOFade(0, panelFadeOutTime));
        // Panel 2 uses a fixed 0.3 second offset rather than speechBubbleTimeOffset.
        p2Seq.Insert(panel2Time + 0.3f, p2speech.DOFade(1, panelFadeInTime));
        p2Seq.Insert(panel2Time + panelFadeInTime + panel2Duration - 0.3f, p2speech.DOFade(0, panelFadeInTime));

        // Panels 3 and 4 only fade in and stay visible, and they have no speech bubble.
        var p3Seq = DOTween.Sequence();
        p3Seq.AppendInterval(panel3Time);
        p3Seq.Append(panel3.DOFade(1, panelFadeInTime));

        var p4Seq = DOTween.Sequence();
        p4Seq.AppendInterval(panel4Time);
        p4Seq.Append(panel4.DOFade(1, panelFadeInTime));

        // Only the scroll is awaited, so the panel sequences may still be running.
        yield return scrollTween.WaitForCompletion();

        yield return new WaitForSeconds(waitAfterScrollTime);

        var fade1 = GetComponent<CanvasGroup>().DOFade(0, endSequenceFadeOutTime);

        yield return new WaitForSeconds(waitBeforeCreditsTime + endSequenceFadeOutTime);

        // The return to the main menu is deferred until the credits panel invokes this callback.
        creditsPanel.Show(() => GameManager.Instance.ReturnToMainMenu());
    }
}
}

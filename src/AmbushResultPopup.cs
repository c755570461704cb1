/*
 * Plays a self-destroying result banner. The main text shrinks in from triple size while fading
 * in, plays a UI sound, holds, fades out and then destroys the whole popup object. An optional
 * second text pops in and shakes on its own parallel timeline.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Derelicts
{
    public class AmbushResultPopup : MonoBehaviour
    {
        public TextMeshProUGUI text1;
        public TextMeshProUGUI text2;
        public AudioClip sound;


        public void ShowPopup(string text, Color textColor, bool showCritical)
        {
            text1.color = textColor;
            text1.alpha = 0;
            text1.text = text;
            text1.transform.localScale = new Vector3(3, 3, 1);

            Sequence seq = DOTween.Sequence();
            seq.Append(text1.transform.DOScale(Vector3.one, 0.75f).SetEase(Ease.InQuint));
            // Inserted at time zero so the fade runs alongside the 0.75 s shrink rather than after
            // it.
            seq.Insert(0, text1.DOFade(1, 0.75f).SetEase(Ease.InQuint));
            seq.AppendCallback(delegate
            {
                AudioManager.Instance.Play(sound, AudioMixerType.UI);
            });
            seq.AppendInterval(3);
            seq.Append(text1.DOFade(0, 0.3f));
            seq.AppendCallback(delegate
            {
                text1.gameObject.SetActive(false);
            });
            seq.AppendCallback(delegate
            {
                Destroy(gameObject);
            });

            if (showCritical)
            {
                text2.alpha = 0;
                Sequence seq2 = DOTween.Sequence();
                // This timeline totals 0.65 + 0.1 + 1 + 2 + 0.3 = 4.05 s, matching the main
                // sequence's 0.75 + 3 + 0.3, so both texts finish fading together.
                seq2.PrependInterval(0.65f);
                seq2.Append(text2.DOFade(1, 0.1f));
                seq2.Append(text2.transform.DOPunchPosition (new Vector3(10, 10, 0), 1, 10, 1));
                seq2.AppendInterval(2);
                seq2.Append(text2.DOFade(0, 0.3f));
                seq2.AppendCallback(delegate
                {
                    text2.gameObject.SetActive(false);
                });
            }
            else
            {
                text2.gameObject.SetActive(false);
            }
        }
    }
}

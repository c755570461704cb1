/*
 * Loops a shine sweep on the required ShineEffector. YOffset tweens from -1 to 1 in one second,
 * then pauses one second, until SetBlinking(false) or disabling stops it.
 */
using UnityEngine;
using UnityEngine.UI.Extensions;
using DG.Tweening;

namespace Derelicts
{
	[RequireComponent(typeof(ShineEffector))]
	public class ButtonShiner: MonoBehaviour
	{
		Sequence _blinker;
		public bool IsBlinking { get; private set; }
		
		void OnDisable()
		{
			SetBlinking(false);
			IsBlinking = false;
		}
		
		public void SetBlinking(bool blink)
		{
			var shine = GetComponent<ShineEffector>();
			
			if (blink)
			{
				// Restarting kills the old sequence first, so two tweens never write YOffset at
				// once.
				if (_blinker != null)
					_blinker.Kill();
					
				shine.YOffset = -1;
				_blinker = DOTween.Sequence();
				_blinker.Append(DOTween.To(() => shine.YOffset, y => shine.YOffset = y, 1f, 1f));
				_blinker.AppendInterval(1);
				_blinker.SetLoops(-1);
				
				IsBlinking = true;
			}
			else
			{
				if (_blinker != null)
				{
					_blinker.Kill();
					shine.YOffset = -1;
					_blinker = null;
					IsBlinking = false;
				}
			}
		}
	}
}

/*
 * Drives a panel's Camera component, found on the same object, and an optional popup camera taken
 * from the first child, so that both can render into one RenderTexture. SetMoveTargets animates
 * position, z-roll and orthographic size relative to their current values with DOTween and
 * InOutSine easing.
 */
using DG.Tweening;
using System;
using UnityEngine;

namespace Derelicts
{
  public class ComicPanelCamera : MonoBehaviour
  {
    public float borderWidth;

    public RectTransform Panel { get; set; }

    private Camera _camera;
    private Camera _popupCamera;
    private bool _onScreen;

    public Camera Camera => this._camera;

    public float Size
    {
      get => this._camera.orthographicSize;
      set => this._camera.orthographicSize = value;
    }

    private void Awake()
    {
      this._camera = this.GetComponent<Camera>();
      // An already assigned popup camera is kept, and the first child is looked up only when none
      // is set; with no children the popup camera stays null.
      if ((UnityEngine.Object) this._popupCamera != (UnityEngine.Object) null || this.transform.childCount <= 0)
        return;
      this._popupCamera = this.transform.GetChild(0).GetComponent<Camera>();
    }

    public void SetEnabled(bool enabled) => this._camera.enabled = enabled;

    public void SetTexture(RenderTexture texture)
    {
      this._camera.targetTexture = texture;
      // The first child is read again on every call, so a child added after Awake is still found,
      // and the popup camera gets the same texture as the main one.
      if (this.transform.childCount > 0)
        this._popupCamera = this.transform.GetChild(0).GetComponent<Camera>();
      if (!((UnityEngine.Object) this._popupCamera != (UnityEngine.Object) null))
        return;
      this._popupCamera.targetTexture = texture;
    }

    public void SetMoveTargets(
      Vector3 moveOffset,
      float rotationOffset,
      float zoomOffset,
      float duration)
    {
      // Targets are current value plus offset at call time, e.g. size 5 with zoomOffset -1 tweens
      // to 4; calling again mid-tween bases the new targets on the partly tweened values.
      this.transform.DOMove(this.transform.position + moveOffset, duration).SetEase<Tweener>(Ease.InOutSine);
      Vector3 eulerAngles = this.transform.rotation.eulerAngles;
      this.transform.DORotate(new Vector3(eulerAngles.x, eulerAngles.y, eulerAngles.z + rotationOffset), duration).SetEase<Tweener>(Ease.InOutSine);
      this._camera.DOOrthoSize(this._camera.orthographicSize + zoomOffset, duration).SetEase<Tweener>(Ease.InOutSine);
    }
  }
}

/*
 * Shows up to two hazard icons with tooltips, refreshed whenever the player moves. The first slot
 * holds the ship's first condition, or the ship-wide condition icon when the ship has no
 * conditions. The second slot holds a room condition taken from the player's current tile flags.
 * The first icon is dimmed to 40% alpha when its condition is inactive.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Derelicts {
    public class RoomConditionsPanel : MonoBehaviour {
        public Image hazardIcon1;
        public Image hazardIcon2;

        public DetailsTooltip tooltip1;
        public DetailsTooltip tooltip2;

        void Start () {
            Events.OnPlayerMoved += OnPlayerMoved;
        }

        void OnDestroy () {
            Events.OnPlayerMoved -= OnPlayerMoved;
        }

        void OnPlayerMoved (Vector2i pos) {
            UpdateIcons();
        }

        public void UpdateIcons() {
            Sprite icon1 = null;
            Sprite icon2 = null;
            
            string description1 = null;
            string description2 = null;
            // Stays true unless a ship condition says otherwise, so the ship-wide icon is drawn at
            // full opacity.
            bool active = true;

            var ship = GameManager.Instance.CurrentShip;
            if(GameManager.HasInstance && ship != null) {
                if(ship.Conditions != null && ship.Conditions.Count > 0) {
                    var condition = GameManager.Instance.CurrentShip.Conditions[0];
                    icon1 = condition.GetIcon ();
                    description1 = condition.GetCurrentDescription ();
                    active = condition.IsActive ();    
                    // A condition with no current description falls back to the ship's condition
                    // description.
                    if(description1 == null) {
                        description1 = GameManager.Instance.CurrentShip.GetShipConditionDescription();
                    }
                } else {
                    icon1 = GameManager.Instance.CurrentShip.GetShipConditionIcon();
                    if(icon1 != null) {
                        description1 = GameManager.Instance.CurrentShip.GetShipConditionDescription();
                    }
                }
            }

            if (GameManager.HasInstance && GameManager.Player != null) {
                MapTile.StatusFlags roomCondition = PlayerController.GetRoomCondition();
                if(roomCondition != MapTile.StatusFlags.None) {
                    // Tests every enum value against the flag mask. The None value is zero and
                    // never matches. The loop stops at the first set flag whose icon differs from
                    // icon1; if every set flag shares icon1, the last match is kept and then
                    // hidden below.
                    foreach(MapTile.StatusFlags flag in System.Enum.GetValues(typeof(MapTile.StatusFlags))) {
                        if((roomCondition & flag) != 0) {
                            MapTile.StatusFlags bit = roomCondition & flag;
                            icon2 = IconUtility.Instance.GetHazardIcon(bit);
                            description2 = Localize.GetRoomConditionDescription(bit.ToString());
                            if(icon2 != icon1) {
                                break;
                            }
                        }
                    }
                }
            }

            hazardIcon1.gameObject.SetActive(icon1 != null);
            hazardIcon1.sprite = icon1;
            hazardIcon1.color = active ? Color.white : new Color(1,1,1,0.4f);
            tooltip1.SetText(description1);

            // The second icon appears only when it differs from the first, so one hazard is never
            // shown twice.
            if(icon2 != null && icon2 != icon1) {
                hazardIcon2.gameObject.SetActive(true);
                hazardIcon2.sprite = icon2;
                tooltip2.SetText(description2);
            } else {
                hazardIcon2.gameObject.SetActive(false);
            }
        }
    }
}

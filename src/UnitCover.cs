/*
 * Cover placed in front of a combat unit that can absorb part of each shot through a Lua callback.
 * Awake finds the HUD and popup queue, and Initialize must follow to link the cover to its unit,
 * set health and the sprite. HandleShot asks the callback how to split the damage, lowers the
 * cover's health and queues popups. ShowDamage later refreshes the HUD and plays those popups.
 * Remove unlinks the cover from every unit and destroys it, and HandleShot calls it when health
 * runs out.
 */
using System.Collections.Generic;
using DG.Tweening;
using Language.Lua;
using UnityEngine;

namespace Derelicts
{
    // Cover partially blocks shots, allowing cover scripts to do cool stuff with shots 
    public class UnitCover : MonoBehaviour
    {
        public Vector2 HUDOffset;

        public CombatUnit Unit { get; set; }
        public CombatUnit Owner { get; set; }
        public LuaFunction Callback { get; set; }
        public int MaxHealth { get; set; }
        public int Health { get; set; }
        public bool CenterVertically { get; set; }
        public bool IsWide { get; set; }

        private UnitHUD _hud;
        private TextPopupQueue _popup;
        private List<string> _damagePopups = new List<string>();

        void Awake()
        {
            _hud = GetComponentInChildren<UnitHUD>();
            _popup = GetComponent<TextPopupQueue>();
            // Popups appear at the HUD's local position, raised by 0.05 units.
            _popup.offset = (Vector2)_hud.transform.localPosition + Vector2.up * 0.05f;
        }

        // Initialize the cover
        public void Initialize(string spritePath, CombatUnit unit, int maxHealth, LuaFunction damageCallback, bool centerVertically)
        {
            Unit = unit;
            MaxHealth = maxHealth;
            Callback = damageCallback;
            Unit.Cover = this;
            CenterVertically = centerVertically;

            // A maxHealth of zero or less makes the cover effectively indestructible: Health
            // becomes 100000000 and the HUD is hidden, so UpdateHUD and ShowDamage skip it.
            if (maxHealth > 0)
            {
                Health = maxHealth;
                _hud.Initialize(unit.Team == CombatTeam.Player, null);
                CombatUIManager.Instance.AddUnitHUD(_hud);
                _hud.HideShields();
                UpdateHUD(false);
            }
            else
            {
                Health = 100000000;
                _hud.gameObject.SetActive(false);
            }

            if (!string.IsNullOrEmpty(spritePath))
            {
                var sprite = Resources.Load<Sprite>(spritePath);
                if (sprite != null)
                {
                    var renderer = GetComponent<SpriteRenderer>();
                    renderer.sprite = sprite;
                    renderer.flipX = unit.Team == CombatTeam.Enemy;
                }
                else
                {
                    Debug.LogError("Invalid sprite path for cover: " + spritePath);
                }
            }
        }

        // Handle damage, returns the adjust damage value
        public float HandleShot(float damage, bool isMelee, ref Stats attackStats)
        {
            // The callback gets (damage, current Health, isMelee, attack stats) and must return a
            // Lua table {incoming, outgoing, optional stats}; Lua tables are 1-based. Any
            // non-table result leaves damage unchanged and the cover untouched.
            LuaTable result = Callback.Invoke(new LuaValue[] { new LuaNumber(damage), new LuaNumber(Health), LuaBoolean.From(isMelee), LuaWrappers.Stats(attackStats) }) as LuaTable;
            if (result == null)
            {
                Debug.LogError("Cover callback returned invalid value");
                return damage;
            }

            // Incoming damage
            float incomingDamage = (float)(result.GetValue(1) as LuaNumber).Number;

            // Outgoing damage
            float outgoingDamage = (float)(result.GetValue(2) as LuaNumber).Number;

            // Additional stats
            if (result.Length > 2)
            {
                // Extra stats returned by the callback are added to attackStats, which is passed
                // by ref, so the caller sees them.
                var newStats = LuaStats.ParseStatTable(result.GetValue(3) as LuaTable);
                attackStats.AddStats(newStats);
            }

            // Outgoing damage is what the cover absorbs: 7.6 rounds to 8, so Health 20 becomes 12
            // and "8" is queued. A value below 1 after rounding queues no popup, and a negative
            // one still goes through the subtraction and raises Health.
            int intDamage = Stats.RoundToInt(outgoingDamage);
            if (intDamage > 0)
            {
                _damagePopups.Add(intDamage.ToString());
            }
            Health -= intDamage;
            if (Health <= 0)
            {
                Remove();
            }

            // The caller gets the incoming value from the callback, not the amount the cover
            // absorbed.
            return incomingDamage;
        }

        // Move the cover to a position, optionally animated
        public void Move(Vector3 position, bool animated)
        {
            if (animated)
            {
                // The animated branch tweens the cover over 0.6 seconds and does not move the HUD.
                transform.DOMove(position, 0.6f).SetEase(Ease.InOutSine);
            }
            else
            {
                transform.position = position;
                if (_hud.gameObject.activeSelf)
                {
                    _hud.Move(position + (Vector3)HUDOffset);
                }
            }
        }

        // Show damage
        public void ShowDamage()
        {
            if (_hud.gameObject.activeSelf)
            {
                UpdateHUD(true);
            }
            // Popups queued by every HandleShot since the last call are shown together and then
            // cleared.
            foreach (var popup in _damagePopups)
            {
                _popup.ShowPopup(popup, Color.red);
            }
            _damagePopups.Clear();
        }

        // Remove the cover from the battlefield and destroy this object
        public void Remove()
        {
            Unit.Cover = null;

            // Clear wide cover from any targeted enemies
            if (IsWide)
            {
                // A wide cover can be linked to several units, so each link pointing here is
                // cleared before the object is destroyed.
                foreach (var unit in CombatManager.Instance.Units)
                {
                    if (unit.Cover == this)
                    {
                        unit.Cover = null;
                    }
                }
            }

            // Re-layout enemy columns
            CombatManager.Instance.Battlefield.LayoutColumns(false);

            // Cleanup
            Destroy(_hud.gameObject);
            Destroy(gameObject);
        }

        public void UpdateHUD(bool animated = true)
        {
            if (_hud.gameObject.activeSelf)
            {
                // Shields are passed as zero, so the HUD shows only the cover's health.
                _hud.SetShieldsHealth(0, 0, Health, MaxHealth, animated);
            }
        }
    }
}

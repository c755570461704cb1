/*
 * Reads every ComicPanelEffect and AudioAsset entry from the Database at Start, then picks visual
 * effects and sounds for an attack by tag matching. GetEffects turns each tag set into
 * instantiated prefabs (streaks, one random pick or one per match), preferring matches that also
 * carry a tier tag derived from the level. PlaySoundEffects builds tag lists from the card, the
 * ComicSceneDirector override and the attacking equipment's first mod, plays attacker and defender
 * sounds panned by team, then per-defender hit reaction sounds. Until Start has run, lookups
 * return null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Derelicts
{
  public class ComicPanelEffectManager : MonoBehaviour
  {
    public const string EffectsPath = "Assets/Sprites/ComicPanelEffects";
    public const string DLC1EffectsPath = "Assets/DLC1/Sprites/ComicPanelEffects";
    public const string SoundEffectsPath = "Assets/Audio/ComicPanelSounds";
    public const string DLC1SoundEffectsPath = "Assets/DLC1/Audio/ComicPanelSounds";
    public GameObject anchoredEffectPrefab;
    public GameObject streakEffectPrefab;
    public float defenderSoundDelay;
    public float minHitSoundDelay;
    public float maxHitSoundDelay;
    public float unitSidePan;
    private ComicPanelEffect[] _effects;
    private AudioAsset[] _soundEffects;

    [Conditional("UNITY_EDITOR")]
    private static void Log(string text) => UnityEngine.Debug.Log(text);

    private void Start()
    {
      // Makes sure a Database instance exists before its entries are read.
      if (!Database.HasInstance())
        DatabaseManager.Load(false);
      this._effects = Database.Instance.GetEntries<ComicPanelEffect>();
      this._soundEffects = Database.Instance.GetEntries<AudioAsset>();
    }

    /// <summary>
    /// Filename is reduced to its bare name, e.g. "Sprites/boom.png" becomes "boom"; BundleName
    /// exactly "DLC1" selects the DLC bundle and any other value the base one. The result is null
    /// when the asset is not a Sprite.
    /// </summary>
    public static Sprite LoadEffect(ComicPanelEffect effect)
    {
      string assetName = Path.GetFileNameWithoutExtension(effect.Filename);
      UnityEngine.Object asset = null;
      if (effect.BundleName == "DLC1")
        asset = AssetLoader.LoadAsset("dlc1/comicpaneleffects", assetName);
      else
        asset = AssetLoader.LoadAsset("comicpaneleffects", assetName);
      return asset as Sprite;
    }

    public GameObject[] GetEffects(
      List<string[]> tagList,
      Attack attack,
      AttackResult[] attackResults,
      int level = 0)
    {
      // Returns null, not an empty array, when no effects are loaded or tagList is null.
      if (this._effects == null || this._effects.Length == 0 || tagList == null)
        return null;
      List<GameObject> gameObjectList = new List<GameObject>();
      foreach (string[] tags in tagList)
      {
        IEnumerable<ComicPanelEffect> source = null;
        // With a positive level the tag set is first tried with a tier tag appended, e.g.
        // {"impact"} at level 5 becomes {"impact","tier2"}; if that matches nothing the plain tags
        // are used instead.
        if (level > 0)
        {
          string[] tieredTags = new string[tags.Length + 1];
          Array.Copy(tags, tieredTags, tags.Length);
          tieredTags[tags.Length] = this.GetTierTag(level);
          // Where is lazy, so the filter runs again on each Any, Count, ElementAt and foreach over
          // source.
          source = this._effects.Where<ComicPanelEffect>(e => this.MatchesTags(e, tieredTags));
        }
        if (source == null || !source.Any<ComicPanelEffect>())
          source = this._effects.Where<ComicPanelEffect>(e => this.MatchesTags(e, tags));
        string str = "";
        foreach (ComicPanelEffect comicPanelEffect in source)
          str = str + comicPanelEffect.DatabaseID + " ";
        if (source.Any<ComicPanelEffect>())
        {
          bool isStreak = false;
          foreach (string tag in tags)
          {
            // Detection is a case-insensitive substring test, so a tag such as "BulletStreak" also
            // counts as a streak.
            if (tag.IndexOf("streak", 0, StringComparison.OrdinalIgnoreCase) != -1)
            {
              isStreak = true;
              break;
            }
          }
          // Streak tags take precedence over "random"; a streak set yields one object per shot
          // rather than per match.
          if (isStreak)
            this.PlaceStreaks(attack, source, gameObjectList, attackResults);
          else if (((IEnumerable<string>) tags).Contains<string>("random"))
          {
            GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.anchoredEffectPrefab);
            if (gameObject != null)
            {
              // One matched effect is chosen uniformly and always uses the anchored prefab,
              // whatever its Type.
              gameObject.GetComponent<IComicPanelEffect>().EffectData = source.ElementAt<ComicPanelEffect>(UnityEngine.Random.Range(0, source.Count<ComicPanelEffect>()));
              gameObjectList.Add(gameObject);
            }
          }
          else
          {
            foreach (ComicPanelEffect effect in source)
            {
              GameObject gameObject = null;
              // Only Anchored effects produce an object here; matches of any other Type are
              // skipped.
              if (effect.Type == ComicPanelEffectType.Anchored)
                gameObject = UnityEngine.Object.Instantiate<GameObject>(this.anchoredEffectPrefab);
              if (gameObject != null)
              {
                gameObject.GetComponent<IComicPanelEffect>().EffectData = effect;
                gameObjectList.Add(gameObject);
              }
            }
          }
        }
      }
      return gameObjectList.ToArray();
    }

    /// <summary>
    /// Levels below 4, including zero and negatives, give tier1, 4 to 7 give tier2 and 8 or more
    /// tier3; e.g. level 7 gives tier2.
    /// </summary>
    private string GetTierTag(int level)
    {
      if (level < 4)
        return "tier1";
      return level < 8 ? "tier2" : "tier3";
    }

    private void PlaceStreaks(
      Attack attack,
      IEnumerable<ComicPanelEffect> effects,
      List<GameObject> result,
      AttackResult[] attackResults)
    {
      // One streak per shot result over all targets, e.g. two targets with three shots each give
      // six streaks, each an independent random pick so repeats are possible.
      int count = attack.targets.SelectMany<AttackTarget, ShotResult>(at => at.shotResults).Count<ShotResult>();
      for (int index = 0; index < count; ++index)
      {
        ComicPanelEffect comicPanelEffect = effects.ElementAt<ComicPanelEffect>(UnityEngine.Random.Range(0, effects.Count<ComicPanelEffect>()));
        GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.streakEffectPrefab);
        if (gameObject != null)
        {
          gameObject.GetComponent<IComicPanelEffect>().EffectData = comicPanelEffect;
          result.Add(gameObject);
        }
      }
    }

    /// <summary>
    /// An effect matches when it holds every query tag, compared case-insensitively, with extra
    /// effect tags allowed; the exact tag "random" is ignored, so an empty query matches every
    /// effect.
    /// </summary>
    private bool MatchesTags(ComicPanelEffect effect, string[] tags)
    {
      foreach (string t in tags)
      {
        if (!(t == "random"))
        {
          if (Array.FindIndex<string>(effect.Tags, tag => string.Equals(tag, t, StringComparison.OrdinalIgnoreCase)) == -1)
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Returns null for missing sounds or an empty tag list; otherwise picks uniformly among the
    /// assets whose own MatchesTags accepts the tags.
    /// </summary>
    public AudioAsset GetSoundEffect(string[] tags)
    {
      if (this._soundEffects == null || this._soundEffects.Length == 0)
        return null;
      if (tags == null || tags.Length == 0)
        return null;
      IEnumerable<AudioAsset> source = this._soundEffects.Where<AudioAsset>(e => e.MatchesTags(tags));
      string str = "";
      foreach (AudioAsset audioAsset in source)
        str = str + audioAsset.DatabaseID + " ";
      return source.Any<AudioAsset>() ? source.ElementAt<AudioAsset>(UnityEngine.Random.Range(0, source.Count<AudioAsset>())) : null;
    }

    private void PlayHitReactionSound(UnitView defender, AttackResult result, float pan)
    {
      // Nothing plays unless at least one shot hit.
      bool anyHit = false;
      foreach (ShotResult shotResult in result.shotResults)
      {
        if (shotResult.hit == HitResult.Hit)
        {
          anyHit = true;
          break;
        }
      }
      if (!anyHit)
        return;
      float delay = UnityEngine.Random.Range(this.minHitSoundDelay, this.maxHitSoundDelay);
      // A hit that dealt no health damage takes the shield path, which only plays when the
      // defender has "Equipment_Shield" equipment.
      if (result.totalHealthDamage <= 0f)
      {
        Equipment equipment = defender.Unit.Inventory.GetEquipment("Equipment_Shield");
        if (equipment != null)
        {
          List<string> shieldTags = new List<string>();
          List<string> tieredShieldTags = new List<string>();
          // Only the first mod is read. Its defender tags plus a tier tag and "shield" are tried
          // first, then the same tags with just "shield", or only "shield" when the mod lacks the
          // property.
          DefenderEffectTagsProperty property = equipment.Mods[0].GetProperty<DefenderEffectTagsProperty>(false);
          AudioAsset soundEffect = null;
          if (property != null)
          {
            shieldTags.AddRange(property.DefenderEffectTags);
            tieredShieldTags.AddRange(property.DefenderEffectTags);
            tieredShieldTags.Add(this.GetTierTag(equipment.Mods[0].Level));
            tieredShieldTags.Add("shield");
            soundEffect = this.GetSoundEffect(tieredShieldTags.ToArray());
          }
          if (soundEffect == null)
          {
            shieldTags.Add("shield");
            soundEffect = this.GetSoundEffect(shieldTags.ToArray());
          }
          if (soundEffect != null)
          {
            AudioManager.Instance.PlayAsset(soundEffect, defender.transform.position, delay, pan);
            return;
          }
        }
      }
      else
      {
        // With damage dealt, a random damaged clip plays, plus a random death clip when health is
        // already at or below zero, both with the same delay and pan.
        if (defender.damagedSounds != null && defender.damagedSounds.Length != 0)
        {
          AudioClip damagedSound = defender.damagedSounds[UnityEngine.Random.Range(0, defender.damagedSounds.Length)];
          AudioManager.Instance.PlayDelayed(damagedSound, AudioMixerType.Effects, delay, defender.transform.position, false, 1f).panStereo = pan;
        }
        if (defender.Unit.Stats[StatType.Health] <= 0f && defender.deathSounds != null && defender.deathSounds.Length != 0)
        {
          AudioClip deathSound = defender.deathSounds[UnityEngine.Random.Range(0, defender.deathSounds.Length)];
          AudioManager.Instance.PlayDelayed(deathSound, AudioMixerType.Effects, delay, defender.transform.position, false, 1f).panStereo = pan;
        }
      }
    }

    public void PlaySoundEffects(
      Attack attack,
      Card card,
      AttackResult[] results,
      List<UnitView> attackers,
      List<UnitView> defenders)
    {
      List<AudioAsset> attackerSounds = new List<AudioAsset>();
      List<AudioAsset> defenderSounds = new List<AudioAsset>();
      float attackerPan = 0.0f;
      float defenderPan = 0.0f;
      // Pan applies only to ranged cards: a player-team unit gets -unitSidePan, any other team
      // +unitSidePan, e.g. -0.5 for a player attacker at 0.5; melee or a null card stays centred
      // at 0.
      if (card != null && !card.IsMelee && attackers.Count > 0)
        attackerPan = attackers[0].Unit.Team == CombatTeam.Player ? -this.unitSidePan : this.unitSidePan;
      if (card != null && !card.IsMelee && defenders.Count > 0)
        defenderPan = defenders[0].Unit.Team == CombatTeam.Player ? -this.unitSidePan : this.unitSidePan;
      string[] effectTags = null;
      string[] tieredEffectTags = null;
      // Effect tags come from the card's mod first; only when it gives none does the equipment's
      // first mod supply them, and only that path also fills tieredEffectTags.
      if (card != null && card.Mod != null)
      {
        AttackerEffectTagsProperty cardProperty = card.Mod.GetProperty<AttackerEffectTagsProperty>(false);
        if (cardProperty != null && cardProperty.AttackerEffectTags.Length != 0)
          effectTags = cardProperty.AttackerEffectTags;
      }
      if (effectTags == null || effectTags.Length == 0)
      {
        if (attack != null && attack.equipment != null)
        {
          AttackerEffectTagsProperty equipmentProperty = attack.equipment.Mods[0].GetProperty<AttackerEffectTagsProperty>(false);
          if (equipmentProperty != null)
          {
            effectTags = equipmentProperty.AttackerEffectTags;
            tieredEffectTags = new string[effectTags.Length + 1];
            Array.Copy(effectTags, tieredEffectTags, effectTags.Length);
            tieredEffectTags[effectTags.Length] = this.GetTierTag(attack.equipment.Mods[0].Level);
          }
        }
      }
      char[] tagSeparators = new char[2]{ ',', ' ' };
      string[] attackerSoundTags = card != null ? card.AttackerSoundTags : null;
      // A non-null override on ComicSceneDirector replaces the card's attacker sound tags.
      if (ComicSceneDirector.Instance.ForceAttackerSoundTags != null)
        attackerSoundTags = ComicSceneDirector.Instance.ForceAttackerSoundTags;
      if (attackers.Count > 0 && card != null && attackerSoundTags.Count<string>() != 0)
      {
        foreach (string soundTagEntry in attackerSoundTags)
        {
          // Each entry holds tags split on commas or spaces, e.g. "gun, heavy" gives
          // {"gun","heavy"}; each entry adds at most one sound.
          string[] entryTags = soundTagEntry.Split(tagSeparators, StringSplitOptions.RemoveEmptyEntries);
          if (entryTags.Length != 0)
          {
            AudioAsset soundEffect = null;
            List<string> list = new List<string>(entryTags);
            // "noequip" is removed and the rest queried alone, leaving out equipment tags;
            // otherwise entry plus tiered equipment tags is tried first, then entry plus plain
            // effect tags.
            int noEquipIndex = list.IndexOf("noequip");
            if (noEquipIndex != -1)
            {
              list.RemoveAt(noEquipIndex);
              soundEffect = this.GetSoundEffect(list.ToArray());
            }
            else
            {
              if (tieredEffectTags != null)
              {
                List<string> tieredTags = new List<string>(entryTags);
                tieredTags.AddRange(tieredEffectTags);
                soundEffect = this.GetSoundEffect(tieredTags.ToArray());
              }
              if (soundEffect == null)
              {
                if (effectTags != null)
                  list.AddRange(effectTags);
                soundEffect = this.GetSoundEffect(list.ToArray());
              }
            }
            if (soundEffect != null)
              attackerSounds.Add(soundEffect);
          }
        }
      }
      string[] defenderSoundTags = card != null ? card.DefenderSoundTags : null;
      if (ComicSceneDirector.Instance.ForceDefenderSoundTags != null)
        defenderSoundTags = ComicSceneDirector.Instance.ForceDefenderSoundTags;
      if (defenders.Count > 0 && card != null && defenderSoundTags.Length != 0)
      {
        foreach (string soundTagEntry in defenderSoundTags)
        {
          string[] entryTags = soundTagEntry.Split(tagSeparators, StringSplitOptions.RemoveEmptyEntries);
          if (entryTags.Length != 0)
          {
            List<string> list = new List<string>(entryTags);
            int noEquipIndex = list.IndexOf("noequip");
            // Defender entries get the untiered effect tags appended unless they contain
            // "noequip", which is then removed.
            if (noEquipIndex == -1 && effectTags != null)
              list.AddRange(effectTags);
            if (noEquipIndex != -1)
              list.RemoveAt(noEquipIndex);
            AudioAsset soundEffect = this.GetSoundEffect(list.ToArray());
            if (soundEffect != null)
              defenderSounds.Add(soundEffect);
          }
        }
      }
      if (attackerSounds.Count > 0)
      {
        foreach (AudioAsset audioAsset in attackerSounds)
        {
          // An AutoRepeat asset repeats once per shot of the first result, at least once, e.g.
          // three shots give 3 and null results give 1; the value is written onto the asset
          // itself.
          if (audioAsset.AutoRepeat)
            audioAsset.RepeatCount = Mathf.Max(results != null ? results[0].shotResults.Length : 0, 1);
          // Every attacker sound plays at the first attacker's position without delay, while
          // defender sounds use the first defender and defenderSoundDelay.
          AudioManager.Instance.PlayAsset(audioAsset, attackers[0].transform.position, 0.0f, attackerPan);
        }
      }
      if (defenderSounds.Count > 0)
      {
        foreach (AudioAsset audioAsset in defenderSounds)
          AudioManager.Instance.PlayAsset(audioAsset, defenders[0].transform.position, this.defenderSoundDelay, defenderPan);
      }
      if (results == null)
        return;
      // Results are indexed in step with defenders, so results needs at least one entry per
      // defender.
      for (int index = 0; index < defenders.Count; ++index)
        this.PlayHitReactionSound(defenders[index], results[index], defenderPan);
    }
  }
}

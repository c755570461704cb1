/*
 * Drives a grid enemy that, on each clock tick when it is due, picks a compass heading, steps to a
 * neighbouring tile and animates the step. Initialize reads the saved behaviour, patrol settings
 * and tags, builds the direction table and picks a patrol route; Tick relies on the pathfinder,
 * map view, sprite renderer and table it sets up, so it must run first. Tick checks whether the
 * player is within acquisition range and manages a leash that pulls the enemy back to an anchor
 * tile. The behaviour type then sets the heading, and Navigate turns that heading into a tile.
 * Moves into view are shown by BlinkingMovement, which flashes, hides, relocates and reveals the
 * sprite before tile icons refresh.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;
using System;
using System.Linq;

namespace Derelicts
{
    /// <summary>
    /// Class that handles how an enemy acts and reacts based on every instance.
    /// </summary>
    public class MovingEnemy : MovableObject, IMapObject
    {
        /// <summary>
        /// Persisted state; NextMoveTime, MoveTurnCost, PatrolLength, BehaviourType, PatrollingType
        /// and the tags drive the logic below.
        /// </summary>
        public MovingEnemyData saveData;

        protected BehaviourType behaviorType = BehaviourType.Guarding;
        /// <summary>
        /// Compass-to-offset table filled by InitializeCompass; Navigate and FindDirection both
        /// compare neighbour offsets against it.
        /// </summary>
        protected Dictionary<Compass, Vector2i> _direction = new Dictionary<Compass, Vector2i>();
        protected TileMapPathfinder _pathfinder;
        protected TileMapView _mapView;
        /// <summary>
        /// Current heading; Center means stay put, and Navigate then returns the current tile.
        /// </summary>
        protected Compass compass;

        /// <summary>
        /// Replaced by one of the four route arrays in InitializePatrollingType; patrollingIndex
        /// walks it modulo its length.
        /// </summary>
        private MovingEnemy.Compass[] patrolRoute = new MovingEnemy.Compass[] {
            MovingEnemy.Compass.East, MovingEnemy.Compass.South,
            MovingEnemy.Compass.West, MovingEnemy.Compass.North};
        /// <summary>
        /// A patrol leg lasts patrolLength × MoveTurnCost time units; with 3 and 10 the heading
        /// changes every 30 units.
        /// </summary>
        private int patrolLength = 1;
        private int patrollingIndex;
        /// <summary>
        /// Absolute clock time at which the patrol advances to its next heading.
        /// </summary>
        private int turningTime;
        /// <summary>
        /// Tile the enemy stood on at Initialize; patrolling enemies path back here after a leash
        /// or when blocked.
        /// </summary>
        private MapTile startingTile = new MapTile();
        protected PatrollingType patrollingType = PatrollingType.Clockwise;

        MovingEnemy.Compass[] clockwise = new MovingEnemy.Compass[] {
            MovingEnemy.Compass.East, MovingEnemy.Compass.South,
            MovingEnemy.Compass.West, MovingEnemy.Compass.North};
        MovingEnemy.Compass[] counterclockwise = new MovingEnemy.Compass[] {
            MovingEnemy.Compass.West, MovingEnemy.Compass.South,
            MovingEnemy.Compass.East, MovingEnemy.Compass.North};
        MovingEnemy.Compass[] horizontal = new MovingEnemy.Compass[] {
            MovingEnemy.Compass.East, MovingEnemy.Compass.West};
        MovingEnemy.Compass[] vertical = new MovingEnemy.Compass[] {
            MovingEnemy.Compass.South, MovingEnemy.Compass.North};

        /// <summary>
        /// Anchor recorded on first contact with the player; cleared only when the enemy reaches it
        /// while the leash is active.
        /// </summary>
        protected MapTile leashStartingTile;
        protected bool isLeashActive;
        protected bool isPlayerClose;
        protected bool isNoFollow;
        /// <summary>
        /// Ranges are Euclidean tile distances: a range of 2 includes an offset of (2,0) but not
        /// (2,1), which is about 2.24 away.
        /// </summary>
        protected int acquisitionRange = 2;
        protected int leashRange = 4;
        /// <summary>
        /// Clock time before which an active leash cannot be broken by the player being close
        /// again.
        /// </summary>
        protected int leashSafeTimer;
        protected int leashSafeCap;
        protected int leashSafeDistance = 2;

        protected SpriteRenderer _spriteRenderer;
        protected float _duration = 0.5f;
        protected Color _origColor = Color.black;
        protected float flashDuration = 1.2f;

        /// <summary>
        /// _currentColor and _currentFlashColor are the targets BlinkingMovement fades to;
        /// UpdateVisibility sets them to the original colours or to clear.
        /// </summary>
        protected Color _flashColor = new Color(219f / 255, 222f / 255, 225f / 255);
        protected Color _currentColor = Color.black;
        protected Color _currentFlashColor = new Color(219f / 255, 222f / 255, 225f / 255);
        /// <summary>
        /// Each of these is a fraction of flashDuration; with 1.2 the blink runs 0.18 s to the
        /// flash colour, a 0.12 s hold, a 0.18 s fade out, a 0.3 s fade in and a 0.18 s wait, about
        /// 0.96 s in all. A moveDuration of 0 makes the position jump instantly.
        /// </summary>
        private float moveDuration = 0f;
        private float goWhiteDuration = 0.15f;
        private float waitAsWhiteDuration = 0.1f;
        private float turnInvisibleDuration = 0.15f;
        private float bringToVisible = 0.25f;
        private float waitBeforeBringingToVisible = 0f;
        private float waitBeforeAnotherTweenDuration = 0.15f;

        /// <summary>
        /// Numeric order matters: Navigate steps through headings by incrementing, FindDirection
        /// loops from 0 to the table size, and random headings cast integers 1 to 7.
        /// </summary>
        protected enum Compass
        {
            Center,
            North,
            NorthEast,
            East,
            SouthEast,
            South,
            SouthWest,
            West,
            NorthWest
        }

        public enum BehaviourType
        {
            Static,
            Guarding,
            Patrolling,
            Roaming
        }

        public enum PatrollingType
        {
            Clockwise,
            CounterClockwise,
            Horizontal,
            Vertical
        }

        public override TileContentData SaveData
        {
            get { return saveData; }
            set { saveData = (MovingEnemyData)value; }
        }

        /// <summary>
        /// True while chasing; lets IsTileAvailable accept hull-breach and blizzard tiles.
        /// </summary>
        private bool isHuntingPlayer;

        /// <summary>
        /// Initializes values and sends the <see cref="MovingEnemy"/> on it's actions based on its 'BehaviourType'.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // A NextMoveTime of 0 marks a fresh enemy; loaded enemies keep their saved schedule.
            if (saveData.NextMoveTime == 0)
                saveData.NextMoveTime = GameManager.Clock.Time + saveData.MoveTurnCost;
            behaviorType = saveData.BehaviourType;
            _mapView = GameManager.Instance.MapView;
            _pathfinder = new TileMapPathfinder(_mapView.Map);

            // Uses Dictionary.Add, so calling it twice on the same instance would throw on
            // duplicate keys.
            InitializeCompass();

            //Set patrolling route
            patrolLength = saveData.PatrolLength;
            // With acquisitionRange 0 the player counts as close only on the enemy's own tile, a
            // case Tick returns from before checking, so this enemy never starts a chase.
            if (saveData.HasTag("nofollow"))
            {
                acquisitionRange = 0;
                leashRange = 1;
            }

            if (behaviorType == BehaviourType.Roaming)
            {
                // Random.Range with integers excludes the maximum, so this yields 1 to 7, North
                // through West.
                compass = (Compass)UnityEngine.Random.Range(1, 8);
            }
            _spriteRenderer = GetComponent<SpriteRenderer>();
            _spriteRenderer.color = _origColor;

            // Absolute time, not offset by the current clock; patrolLength 3 and MoveTurnCost 10
            // give 30.
            turningTime = patrolLength * saveData.MoveTurnCost;
            startingTile = Tile;

            patrollingType = saveData.PatrollingType;
            // Must run after patrollingType is read from saveData.
            InitializePatrollingType();
        }

        /// <summary>
        /// Maps every compass direction to its tile offset.
        /// </summary>
        protected void InitializeCompass()
        {
            _direction.Add(Compass.Center, new Vector2i(Vector2.zero));
            _direction.Add(Compass.North, new Vector2i(Vector2.up));
            _direction.Add(Compass.NorthEast, new Vector2i(Vector2.one));
            _direction.Add(Compass.East, new Vector2i(Vector2.right));
            _direction.Add(Compass.SouthEast, new Vector2i(1, -1));
            _direction.Add(Compass.South, new Vector2i(Vector2.down));
            _direction.Add(Compass.SouthWest, new Vector2i(-1, -1));
            _direction.Add(Compass.West, new Vector2i(Vector2.left));
            _direction.Add(Compass.NorthWest, new Vector2i(-1, 1));
        }

        /// <summary>
        /// Null or empty contents are passable; every content must be a searchable loot tile, loot
        /// spawn, quest target location or tile icon, and any other kind blocks the tile.
        /// </summary>
        private bool CanMoveOnContents(TileContents[] contents)
        {
            if (contents == null)
                return true;
            foreach (var c in contents)
            {
                if (!(c is SearchableLootTile) &&
                !(c is LootSpawn) &&
                !(c is QuestTargetLocation) &&
                !(c is TileIcon))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Main runner for the class. Where the 'Tick' mechanism is placed along with all logic and direction choices.
        /// </summary>
        /// <param name="time"></param>
        public override void Tick(int time)
        {
            // Static enemies, and an enemy sharing the player's tile, do nothing; EndTick is still
            // called on this path as on the normal one.
            if (behaviorType == BehaviourType.Static ||
                GameManager.Player.Position == Tile.Position)
            {
                GameManager.Clock.EndTick(this);
                return;
            }

            // Acts only once the clock reaches NextMoveTime; earlier ticks just end.
            if (time >= saveData.NextMoveTime)
            {
                // Only neighbours whose contents CanMoveOnContents accepts remain; if none do, the
                // enemy stays and NextMoveTime is not rescheduled.
                var neighbors = GameManager.Instance.MapView.Map
                    .GetNeighbors(Tile, true)
                    .Where((MapTile t) => CanMoveOnContents(t.Contents))
                        .ToArray();
                if (neighbors.Length > 0)
                {
                    //Init
                    var newTile = Tile;

                    //IsPlayerClose if not already in leashActive
                    isPlayerClose = IsTileClose(acquisitionRange, GameManager.Player.CurrentTile);
                    if (!isPlayerClose)
                        isHuntingPlayer = false;

                    //Leash Activation
                    if (isPlayerClose && !isLeashActive)
                    {
                        // LeashActivation anchors leashStartingTile on first contact and returns
                        // true only if the enemy is already more than leashRange from that anchor,
                        // in which case it turns back instead of chasing.
                        isLeashActive = LeashActivation();

                        isHuntingPlayer = true;

                        // Grace period of leashSafeDistance moves: with MoveTurnCost 10 the leash
                        // cannot be broken for 20 time units.
                        leashSafeCap = saveData.MoveTurnCost * leashSafeDistance;
                        leashSafeTimer = time + leashSafeCap;

                        // In stealth stance the enemy notices the player but keeps its current
                        // heading.
                        if (GameManager.State.Stance != MovementStance.Stealth)
                        {
                            compass = CreateDirection(Tile, GameManager.Player.CurrentTile);
                        }
                    }

                    //Actions when leash is active
                    if (isLeashActive)
                    {
                        // A returning enemy is not hunting, so hull-breach and blizzard tiles
                        // block it.
                        isHuntingPlayer = false;

                        compass = CreateDirection(Tile, leashStartingTile);
                        // Distance 0 means the enemy stands on the anchor.
                        if (IsTileClose(0, leashStartingTile))
                        {
                            if (behaviorType == BehaviourType.Patrolling)
                            {
                                // Patrollers return in two stages: first to the anchor, then
                                // re-anchored to startingTile; only on reaching that does the
                                // leash clear and the patrol restart at index 0 with a fresh leg
                                // timer.
                                if(leashStartingTile.Position != startingTile.Position)
                                {
                                    leashStartingTile = startingTile;
                                }
                                else
                                {
                                    leashStartingTile = null;
                                    isLeashActive = false;
                                    isPlayerClose = false;
                                    patrollingIndex = 0;
                                    turningTime = time + (patrolLength * saveData.MoveTurnCost);
                                }
                            }
                            else
                            {
                                leashStartingTile = null;
                                isLeashActive = false;
                                isPlayerClose = false;
                            }
                        }

                        // After the grace period, a player still within range and not in stealth
                        // breaks the leash, and the enemy turns back toward the player.
                        if (time > leashSafeTimer && isPlayerClose 
                            && GameManager.State.Stance != MovementStance.Stealth)
                        {
                            isLeashActive = false;
                            isHuntingPlayer = true;
                            compass = CreateDirection(Tile, GameManager.Player.CurrentTile);
                        }
                    }

                    switch (behaviorType)
                    {
                        case BehaviourType.Guarding:
                            // Guards move only while chasing or returning; otherwise they hold
                            // still.
                            if (isLeashActive || isPlayerClose)
                            {
                                newTile = Navigate(neighbors);
                            }
                            else compass = Compass.Center;
                            break;
                        case BehaviourType.Patrolling:
                            if (!isLeashActive && !isPlayerClose)
                            {
                                // When the leg time runs out, move to the next heading, wrapping
                                // at the route length; on the clockwise route index 3 (North)
                                // wraps to 0 (East).
                                if (time >= turningTime)
                                {
                                    patrollingIndex++;
                                    patrollingIndex %= patrolRoute.Length;
                                    turningTime = time + (patrolLength * saveData.MoveTurnCost);
                                }
                                compass = patrolRoute[patrollingIndex];
                            }
                            else turningTime = time + (patrolLength * saveData.MoveTurnCost);
                            newTile = Navigate(neighbors);
                            break;
                        case BehaviourType.Roaming:
                            // Re-rolls the heading only when the player is within distance 1 but
                            // not counted as close; with an acquisitionRange of at least 1 this
                            // cannot happen, but it can under the nofollow tag, whose range is 0.
                            if (!isPlayerClose && IsTileClose(1, GameManager.Player.CurrentTile))
                            {
                                compass = (Compass)UnityEngine.Random.Range(1, 8);
                            }
                            newTile = Navigate(neighbors);
                            break;
                        case BehaviourType.Static:
                            break;
                    }

                    MapTile oldTile = Tile;
                    // Rescheduled even when the enemy stays in place.
                    saveData.NextMoveTime = time + saveData.MoveTurnCost;
                    if (newTile != oldTile)
                    {
                        MoveTo(newTile);

                        // Updates the hull breach counter stored on the encounter data of the
                        // enemy's current Tile.
                        UpdateHullBreachStack();

                        var hiddenContent = newTile.GetContents<HiddenContent>();
                        // The step is animated only when the destination is visible and holds no
                        // unspotted hidden content; otherwise icons update at once.
                        if (!(hiddenContent != null && !hiddenContent.HasBeenSpotted) &&
                            IsTileVisible(newTile))
                        {
                            _mapView.EnemyBlinkTile(newTile);
                            // Icon refresh and any tile entry wait until the blink sequence
                            // completes.
                            BlinkingMovement(newTile, () => { 
                                oldTile.UpdateIcon();
                                newTile.UpdateIcon();
                                // An enemy moving onto the player's tile starts the tile-entry
                                // flow.
                                if (newTile == GameManager.Player.CurrentTile)
                                    GameSceneManager.Instance.EnterTile(newTile);
                            });
                        }
                        else
                        {
                            oldTile.UpdateIcon();
                            newTile.UpdateIcon();
                            if (newTile == GameManager.Player.CurrentTile)
                                GameSceneManager.Instance.EnterTile(newTile);
                        }
                    }
                }
            }

            GameManager.Clock.EndTick(this);
        }

        /// <summary>
        /// The counter grows by 3 for each move onto a hull-breach tile and resets to 0 on any
        /// other tile, e.g. 0, 3, 6, then 0. It is stored as a float EV and read back as float?,
        /// with a missing value counting as 0.
        /// </summary>
        private void UpdateHullBreachStack()
        {
            var encounterData = Tile.GetContents<EncounterTile>();
            float? num = encounterData.GetEV("HullBreachStack") as float?;
            int hullBreachStack = num.HasValue ? (int)num.Value : 0;
            if (Tile.HasStatus(MapTile.StatusFlags.HullBreach))
                hullBreachStack += 3;
            else
                hullBreachStack = 0;
            encounterData.SetEV("HullBreachStack", (float)hullBreachStack);
        }

        /// <summary>
        /// Behaviour for when an <see cref="MovingEnemy"/> needs to follow the <see cref="Player"/>.
        /// </summary>
        /// <returns> 
        /// Boolean value for when the leashRange is exceeded. 
        /// Stops the <see cref="MovingEnemy"/> from following the <see cref="Player"/>.
        /// </returns>
        protected bool LeashActivation()
        {
            bool isLeash = false;

            // The anchor is set only once; later contacts reuse it until Tick clears it.
            if (leashStartingTile == null)
            {
                leashStartingTile = Tile;
            }

            // With leashRange 4 and the anchor 5 tiles straight away, 5 > 4, so the leash engages.
            if (!IsTileClose(leashRange, leashStartingTile))
            {
                isLeash = true;
            }

            return isLeash;
        }

        /// <summary>
        /// Only the first path step is used; the boolean result of FindPath is ignored, and an
        /// empty path gives Center.
        /// </summary>
        private Compass CreateDirection(MapTile current, MapTile target)
        {
            var path = new List<MapTile>();
            _pathfinder.FindPath(current, target, path, PathFinderOptions.None);
            return FindDirection(path);
        }

        /// <summary>
        /// Main logic when the <see cref="MovingEnemy"/> chooses it's direction and which <see cref="MapTile"/> it will go to.
        /// </summary>
        /// <param name="neighbors"> Takes in a list of immediate neighbors that can be accessed by the current <see cref="Tile"/>.</param>
        /// <returns> Returns the chosen <see cref="MapTile"/> that was chosen by the logic. </returns>
        protected MapTile Navigate(MapTile[] neighbors)
        {
            bool haveDirection = false;
            Vector2i targetDirection = new Vector2i();
            int failsafe = 0;
            var newTile = Tile;

            // Center returns at once, which is how Guarding holds position.
            if (compass == Compass.Center)
                return Tile;

            do
            {
                // Looks for an available neighbour whose offset equals the heading's offset; from
                // (3,3), North takes (3,4).
                foreach (var neighbor in neighbors)
                {
                    if (IsTileAvailable(neighbor))
                    {
                        targetDirection = neighbor.Position - Tile.Position;
                        if (_direction[compass] == targetDirection)
                        {
                            newTile = neighbor;
                            haveDirection = true;
                            break;
                        }
                    }
                }

                if (!haveDirection)
                {
                    // A blocked patroller switches into leash mode and heads back toward
                    // startingTile.
                    if (behaviorType == BehaviourType.Patrolling)
                    {
                        compass = CreateDirection(Tile, startingTile);
                        isLeashActive = true;
                        leashStartingTile = startingTile;
                    }
                    else if (compass < (Compass)(_direction.Count - 1))
                    {
                        compass++;
                    }
                    else
                    {
                        compass = Compass.Center;
                    }
                }

                // Stops after 101 passes; if nothing matched, newTile is still the current tile.
                failsafe++;
            } while (failsafe <= 100 && !haveDirection);

            return newTile;
        }

        /// <summary>
        /// Checks whether the chosen tile can be entered from the current Tile.
        /// </summary>
        /// <param name="targetTile"> The TileMap object that will be evaluated. </param>
        /// <returns> A boolean that returns True if the tile can be entered. </returns>
        protected bool IsTileAvailable(MapTile targetTile)
        {
            // Each check can only clear the flag, so a tile is available only if all of them pass.
            bool purse = true;
            if (targetTile == null)
                purse = false;
            else if (targetTile.HasStatus(MapTile.StatusFlags.Locked))
                purse = false;
            if (!isHuntingPlayer)    //MovingEnemy cannot walk through LOS if it's not hunting player.
            {
                if (targetTile.HasStatus(MapTile.StatusFlags.HullBreach))
                    purse = false;
                else if (targetTile.HasStatus(MapTile.StatusFlags.Blizzard))
                    purse = false;
            }
            if (!CanMoveOnContents(targetTile.Contents))
                purse = false;
            if (_pathfinder.IsTileBehindACorner(Tile, targetTile))
                purse = false;

            return purse;
        }

        public void BlinkingMovement(MapTile tile, Action callback = null)
        {
            // Refreshes the target colours from the visibility of Tile at call time; if that tile
            // is hidden, every fade targets clear.
            UpdateVisibility();

            Vector3 target = _mapView.TileToWorldPosition(tile.Position);
            Vector3 v = new Vector3(target.x, target.y, -0.2f);
            var s = DOTween.Sequence();
            s.Append(
                DOTween.To(
                    () => _spriteRenderer.color,
                    (Color c) => {
                        _spriteRenderer.color = c;
                    }, _currentFlashColor, 
                    flashDuration * goWhiteDuration).SetEase(Ease.InCubic));
            s.AppendInterval(flashDuration * waitAsWhiteDuration);
            s.Append(
                DOTween.To(
                    () => _spriteRenderer.color,
                    (Color c) => {
                        _spriteRenderer.color = c;
                    }, Color.clear, 
                    flashDuration * turnInvisibleDuration).SetEase(Ease.InCubic));
            // Join runs the move together with the fade to clear; with moveDuration 0 the jump
            // happens as that fade begins.
            s.Join(transform.DOMove(v, flashDuration * moveDuration));
            s.Append(
                DOTween.To(
                    () => _spriteRenderer.color,
                    (Color c) => {
                        _spriteRenderer.color = c;
                    }, _currentColor, 
                    flashDuration * bringToVisible)
                .SetEase(Ease.OutCubic).SetDelay(flashDuration * waitBeforeBringingToVisible));
            // AppendInterval returns the sequence, so OnComplete fires after the whole blink.
            s.AppendInterval(flashDuration * waitBeforeAnotherTweenDuration).
                OnComplete(() => {
                    if (callback != null)
                        callback();
                });
        }

        /// <summary>
        /// Method that alters the Color of the <see cref="MovingEnemy"/> sprite based on whether it's on a <see cref="MapTile"/> that has been explored.
        /// </summary>
        public void UpdateVisibility()
        {
            // Visible: restore the original and flash colours; hidden: all three colours become
            // clear. The stored colours update even when no renderer is cached.
            if (IsTileVisible())
            {
                _currentColor = _origColor;
                _currentFlashColor = _flashColor;
                if (_spriteRenderer != null)
                    _spriteRenderer.color = _origColor;
            }
            else
            {
                _currentColor = Color.clear;
                _currentFlashColor = Color.clear;
                if (_spriteRenderer != null)
                    _spriteRenderer.color = Color.clear;
            }
        }

        /// <summary>
        /// Method that alters the Color of the <see cref="MovingEnemy"/> sprite based on whether it's on a <see cref="MapTile"/> that has been explored.
        /// </summary>
        public void UpdateVisibility(MapTile tile)
        {
            // Same as the overload above, but it judges the given tile instead of the enemy's own.
            if (IsTileVisible(tile))
            {
                _currentColor = _origColor;
                _currentFlashColor = _flashColor;
                if (_spriteRenderer != null)
                    _spriteRenderer.color = _origColor;
            }
            else
            {
                _currentColor = Color.clear;
                _currentFlashColor = Color.clear;
                if (_spriteRenderer != null)
                    _spriteRenderer.color = Color.clear;
            }
        }

        public bool IsTileVisible()
        {
            return IsTileVisible(Tile);
        }

        protected bool IsTileVisible(MapTile tile)
        {
            if (tile == null)
                return false;

            // Under magnetic interference in the player's room without hazard protection, tiles
            // other than the player's tile and its neighbours need a path to the player; with no
            // path, or with any path tile in an interference room, they are hidden.
            if (PlayerController.RoomHasCondition(MapTile.StatusFlags.MagneticInterference) &&
                GameManager.State.HazardProtectionDuration <= 0)
            {
                var neighborTiles = _mapView.Map.GetNeighbors(GameManager.Player.CurrentTile);
                if (tile != GameManager.Player.CurrentTile && Array.IndexOf(neighborTiles, tile) == -1)
                {
                    var path = new List<MapTile>();
                    if (!_pathfinder.FindPath(tile, GameManager.Player.CurrentTile, path, PathFinderOptions.None))
                    {
                        return false;
                    }
                    foreach (var pathTile in path)
                    {
                        if (GameManager.Instance.CurrentShip.RoomHasCondition(pathTile, MapTile.StatusFlags.MagneticInterference))
                        {
                            return false;
                        }
                    }
                }
            }

            // Otherwise visibility depends only on the Scanned flag or on Scanned coverage.
            if (tile.HasStatus(MapTile.StatusFlags.Scanned) ||
                    tile.Coverage == TileCoverage.Scanned)
                return true;
            return false;
        }

        /// <summary>
        /// A usable method that can check for adjacency/proximity, or <see cref="MapTile"/>'s distance between one-another in range.
        /// </summary>
        /// <param name="distance"> An integer that is passed into the method that represents how far the method is going to calculate a tile is from a distant tile. </param>
        /// <param name="targetTile"> A Map that takes in a <see cref="MapTile"/> to later compare <paramref name="distance"/> from another <see cref="MapTile"/>. </param>
        /// <returns> Returns a boolean, which is true or false based on if the target <see cref="MapTile"/> is within the parameter range. </returns>
        protected bool IsTileClose(int distance, MapTile targetTile)
        {
            bool isClose = false;
            // Euclidean distance between positions, so diagonal neighbours are about 1.41 away and
            // fail a range of 1; range 0 matches only the same position.
            if (Vector2.Distance(Tile.Position.ToVector2(), targetTile.Position.ToVector2()) <= distance)
                isClose = true;

            return isClose;
        }

        /// <summary>
        /// An additional method that helps <see cref="MovingEnemy"/> have pathfinding abilities by using the <see cref="TileMapPathfinder"/> in testing for direction.
        /// The method uses the list passed in through the parameter to check what the distance is between possible paths via a first index call.
        /// </summary>
        /// <param name="list"> A list that can be passed in to check if the contents of it contain any direction. </param>
        /// <returns> Returns the Compass direction that would lead it to the target or goal. </returns>
        protected Compass FindDirection(List<MapTile> list)
        {
            if (list == null || list.Count == 0)
            {
                return Compass.Center;
            }

            // list[0] is taken as the first step away from Tile; its offset is matched against the
            // table, and an offset missing from the table yields Center.
            var direction = list[0].Position - Tile.Position;
            for (Compass i = Compass.Center; i < (Compass)_direction.Count; i++)
            {
                if (_direction[i] == direction)
                {
                    return i;
                }
            }

            return Compass.Center;
        }

        private void InitializePatrollingType()
        {
            // Counterclockwise runs West, South, East, North; horizontal and vertical routes
            // alternate between two headings. A value with no case keeps the default clockwise
            // route.
            switch (patrollingType)
            {
                case PatrollingType.Clockwise:
                    patrolRoute = clockwise;
                    break;
                case PatrollingType.CounterClockwise:
                    patrolRoute = counterclockwise;
                    break;
                case PatrollingType.Horizontal:
                    patrolRoute = horizontal;
                    break;
                case PatrollingType.Vertical:
                    patrolRoute = vertical;
                    break;
            }
        }
    }
}

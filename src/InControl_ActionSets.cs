/*
 * Two InControl action sets, one for combat and one for general navigation and menus. Each
 * constructor creates its named actions, builds a two-axis action from four directional ones, then
 * applies default keyboard and mouse bindings. The order matters: bindings can only be added once
 * the actions exist. Callers read input through the public action fields.
 */
using UnityEngine;
using InControl;

namespace Derelicts {
    public class CombatActionSet : PlayerActionSet {
        public PlayerAction MoveLeft;
        public PlayerAction MoveRight;
        public PlayerAction MoveUp;
        public PlayerAction MoveDown;
        public PlayerTwoAxisAction Move;
        public PlayerAction CombatLog;
        public PlayerAction Boost;
        public PlayerAction EndTurn;
        public PlayerAction InspectUnit;

        /// <summary>
        /// The names given to CreatePlayerAction identify each action within its set, so they must
        /// be unique inside one set.
        /// </summary>
        public CombatActionSet() {
            MoveLeft = CreatePlayerAction("Move Left");
            MoveRight = CreatePlayerAction("Move Right");
            MoveUp = CreatePlayerAction("Move Up");
            MoveDown = CreatePlayerAction("Move Down");
            // The argument order is negative X, positive X, negative Y, positive Y, so Left gives
            // -1 on X and Up gives +1 on Y.
            Move = CreateTwoAxisPlayerAction(MoveLeft, MoveRight, MoveDown, MoveUp);
            CombatLog = CreatePlayerAction("Combat Log");
            Boost = CreatePlayerAction("Boost");
            EndTurn = CreatePlayerAction("End Turn");
            InspectUnit = CreatePlayerAction("Inspect Unit");
            // This runs last because it dereferences the action fields, which stay null until the
            // lines above assign them.
            SetDefaultBindings();
        }

        /// <summary>
        /// No keys are bound to the four move actions here, so Move starts with no default input in
        /// this set.
        /// </summary>
        public void SetDefaultBindings() {
            CombatLog.AddDefaultBinding(Key.T);
            Boost.AddDefaultBinding(Key.B);
            // Space is also Select in DefaultActionSet, so if both sets are read together, one
            // press reports both actions.
            EndTurn.AddDefaultBinding(Key.Space);
            InspectUnit.AddDefaultBinding(Key.Y);
        }
    }

    public class DefaultActionSet : PlayerActionSet {
        public PlayerAction MoveLeft;
        public PlayerAction MoveRight;
        public PlayerAction MoveUp;
        public PlayerAction MoveDown;
        public PlayerTwoAxisAction Move;
        public PlayerAction Select;
        public PlayerAction Cancel;
        public PlayerAction Exit;
        public PlayerAction PDA;
        public PlayerAction Menu;
        public PlayerAction AlternativeAction;
        public PlayerAction AlternativeAction2;
        public PlayerAction AlternativeAction3;
        public PlayerAction Tab1;
        public PlayerAction Tab2;
        public PlayerAction Tab3;
        public PlayerAction Tab4;
        public PlayerAction NextTab;
        public PlayerAction PreviousTab;
        public PlayerAction NextPage;
        public PlayerAction PreviousPage;
        public PlayerAction ScrollLeft;
        public PlayerAction ScrollRight;
        public PlayerAction ScrollUp;
        public PlayerAction ScrollDown;
        public PlayerTwoAxisAction Scroll;

        public DefaultActionSet() {
            MoveLeft = CreatePlayerAction("Move Left");
            MoveRight = CreatePlayerAction("Move Right");
            MoveUp = CreatePlayerAction("Move Up");
            MoveDown = CreatePlayerAction("Move Down");
            Move = CreateTwoAxisPlayerAction(MoveLeft, MoveRight, MoveDown, MoveUp);

            Select = CreatePlayerAction("Select");
            Cancel = CreatePlayerAction("Cancel");
            Exit = CreatePlayerAction("Exit");
            PDA = CreatePlayerAction("PDA");
            Menu = CreatePlayerAction("Menu");

            AlternativeAction = CreatePlayerAction("AlternativeAction");
            AlternativeAction2 = CreatePlayerAction("AlternativeAction2");
            AlternativeAction3 = CreatePlayerAction("AlternativeAction3");

            Tab1 = CreatePlayerAction("Tab 1");
            Tab2 = CreatePlayerAction("Tab 2");
            Tab3 = CreatePlayerAction("Tab 3");
            Tab4 = CreatePlayerAction("Tab 4");
            NextTab = CreatePlayerAction("Next Tab");
            PreviousTab = CreatePlayerAction("Previous Tab");

            NextPage = CreatePlayerAction("Next Page");
            PreviousPage = CreatePlayerAction("Previous Page");

            ScrollLeft = CreatePlayerAction("Scroll Left");
            ScrollRight = CreatePlayerAction("Scroll Right");
            ScrollUp = CreatePlayerAction("Scroll Up");
            ScrollDown = CreatePlayerAction("Scroll Down");
            // ScrollUp is passed as negative Y and ScrollDown as positive Y, the reverse of Move,
            // so holding Scroll Up reads -1 on the Y axis.
            Scroll = CreateTwoAxisPlayerAction(ScrollLeft, ScrollRight, ScrollUp, ScrollDown);

            SetDefaultBindings();
        }

        /// <summary>
        /// Actions with no line below keep no default binding, such as Menu, NextTab, the page and
        /// scroll actions, and the alternative actions.
        /// </summary>
        public void SetDefaultBindings() {
            Debug.LogWarning("Setuping default bindings");
            // PC Controls
            MoveLeft.AddDefaultBinding(Key.A);
            MoveRight.AddDefaultBinding(Key.D);
            MoveUp.AddDefaultBinding(Key.W);
            MoveDown.AddDefaultBinding(Key.S);
            // Each direction has two keys, either of which drives the Move axis, so A and
            // LeftArrow both give -1 on X.
            MoveLeft.AddDefaultBinding(Key.LeftArrow);
            MoveRight.AddDefaultBinding(Key.RightArrow);
            MoveUp.AddDefaultBinding(Key.UpArrow);
            MoveDown.AddDefaultBinding(Key.DownArrow);

            Select.AddDefaultBinding(Key.Space);
            // Escape is bound to both Cancel and Exit, so one press sets both actions in the same
            // frame.
            Cancel.AddDefaultBinding(Key.Escape);
            Cancel.AddDefaultBinding(Mouse.RightButton);
            Exit.AddDefaultBinding(Key.Escape);
            PDA.AddDefaultBinding(Key.Tab);

            // Key1 through Key4 are the number-row keys, which select Tab1 to Tab4 directly.
            Tab1.AddDefaultBinding(Key.Key1);
            Tab2.AddDefaultBinding(Key.Key2);
            Tab3.AddDefaultBinding(Key.Key3);
            Tab4.AddDefaultBinding(Key.Key4);
        }
    }
}

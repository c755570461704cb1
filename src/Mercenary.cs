/*
 * Pairs a hireable Character with its hire cost and an in-game time limit, and converts it to and
 * from a protobuf form that stores the character as a SavedCharacter.
 */
using ProtoBuf;


namespace Derelicts {
    public class Mercenary {
        public Character Character { get; set; }
        public int HireCost { get; set; }
        /// <summary>
        /// after this in-game time, no longer available
        /// </summary>
        public int AvailableUntilTime { get; set; }
    }

    [ProtoContract]
    public class SavedMercenary {
        [ProtoMember(1)]
        public SavedCharacter Character { get; set; }

        [ProtoMember(2)]
        public int HireCost { get; set; }

        [ProtoMember(3)]
        public int AvailableUntilTime { get; set; }
        public SavedMercenary() {
        }
        public SavedMercenary(Mercenary m) {
            // The SavedCharacter wraps this same Character instance, so its values are read when
            // the object is serialized, not copied now.
            Character = new SavedCharacter(m.Character);
            HireCost = m.HireCost;
            AvailableUntilTime = m.AvailableUntilTime;
        }

        public Mercenary GetMercenary() {
            // GetCharacter returns the wrapped instance itself, so calling this twice gives two
            // Mercenary objects sharing one Character.
            return new Mercenary() {
                Character = Character.GetCharacter(),
                HireCost = HireCost,
                AvailableUntilTime = AvailableUntilTime
            };
        }
    }
}

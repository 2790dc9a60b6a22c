/*
 * Declares an attribute object that holds references to info view attributes, a merge flag and a
 * float weight, and whose constructor sets defaults of an empty collection, merging on and weight
 * 1.
 */
using Carbon.Core;
using Carbon.Core.Collections;

namespace Carbon.Attributes {
    [AttributeType(false)]
    public class GameHintCollectionAttributes : ObjectBase
    {
        /// <summary>
        /// Passed to the collection constructor below; nothing in this class limits how many hints
        /// are added.
        /// </summary>
        private const int kExpectedMaxHints = 10;

        public GameHintCollectionAttributes() {
            InfoViewAttributes = new Collection<Reference<ObjectBase>>(kExpectedMaxHints);
            AllowMerging = true;
            Weight = 1;
        }

        [PropertyMetadata(true, "Info View Hints", "", "The info view attributes that are randomly chosen from to display as hints.")]
        public Collection<Reference<ObjectBase>> InfoViewAttributes { get; set; }

        [PropertyMetadata(true, "Allow Merging", "", "If true, combines any higher level hint collections to be added to the pool. Current order is Level -> Game Mode -> Game Presentation.")]
        public bool AllowMerging { get; set; }

        [PropertyMetadata(true, "Randomization Weight", "", "The weight this collection has vs all other collections being used.")]
        public float Weight { get; set; }
    }
}

/*
 * Holds fixed balance values for the hovering head minions, kept out of configuration.
 */
namespace bossadd
{
    /// <summary>가공체·저주 테두리 등 '값을 건드리면 밸런싱이 깨지는' 상수. config에 노출하지 않는다.</summary>
    public static class YagluthHeadFixedValues
    {
        /// <summary>
        /// The penalty radius is five times the 20-unit spawn and engage ranges.
        /// </summary>
        public const float WrongPenaltyRadius = 100f;
        public const float BeamPushForce = 15f;
        public const float BeamStaggerMult = 0.15f;

        /// <summary>
        /// Four colours given as hex RGB strings.
        /// </summary>
        public const string Color1 = "#3060FF";
        public const string Color2 = "#30C040";
        public const string Color3 = "#F0D020";
        public const string Color4 = "#A030C0";
        public const float SpawnRadius = 20f;
        public const float HoverHeight = 2f;
        public const string ChassisPrefab = "Deathsquito";
        public const string TrophyPrefab = "TrophyGoblinKing";
        /// <summary>
        /// Engage range and beam reach are both 20 units, the same as the spawn radius.
        /// </summary>
        public const float EngageRange = 20f;
        public const float ApproachSpeed = 4.5f;
        public const float BeamMaxRange = 20f;
        public const float MinSeparation = 4f;
    }
}

namespace PanzerCampaigns
{
    /// <summary>
    /// An internal implementation level enumeration of AI phases.
    /// </summary>
    internal enum AIPhase
    {
        /// <summary>
        /// The order lists the AI phases and their values are used as integers, so entries must
        /// keep their positions.
        /// </summary>
        XAIIndirectFire,
        XAIMovePhase,
        XAIAirPhase,
        XAIPrepFire,
        XAIAssaultPhase,
        XAIMechMove,
        XAIFinalFire,

        XAISingleMove,
        XAISingleFire
    }
}

namespace AlsaTo.Feedback
{
    // the cells of the 4x4 tissue atlas, row by row from the top left
    public enum TissueCell
    {
        /// <summary>
        /// Index is row·4 + column. For example, Heart is 10, which is row 2, column 2.
        /// </summary>
        Artery, Vein, Nerve, Cartilage,
        MuscleTube, SpinalCord, Lumen, Skull,
        Brain, Lung, Heart, Liver,
        Stomach, Kidney, Spleen, Intestine,
    }
}

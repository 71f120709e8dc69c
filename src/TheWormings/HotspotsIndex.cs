namespace TheWormings
{
    /// <summary>
    /// Indices of a scrollable list box's hotspots.
    /// </summary>
    public enum HotspotsIndex
    {
        voices = 0,         // the rows of the list
        barSpace,           // the draggable scrollbar
        upArrow,
        downArrow,
        scrollRest,         // the rest of the scrollbar's track
        NumDrawingBoxes
    }
}

namespace TheWormings
{
    /// <summary>
    /// Indices of the boxes where a scrollable list box draws its scrollbar.
    /// </summary>
    public enum ScrollDrawIndex
    {
        upArrow = 0,
        downArrow,
        bar,
        NDrawingBoxes
    }
}

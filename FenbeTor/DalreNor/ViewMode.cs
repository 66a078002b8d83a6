namespace DalreNor
{
    /// <summary>
    /// None is the first member, so it is the default ScrollingMode value.
    /// </summary>
    enum ScrollingMode
    {
        None,               // No scrolling
        ScrollingClouds,    // Scrolling strip of cloud labels
        ScrollingBooks      // Scunchronized 3D carousel with cloud labels 
    }

    enum CloudViewMode
    {
        Horizontal, 
        Wrap
    }
}

namespace MediaController.Datasources
{
    /// <summary>
    /// What the program knows of a server's container: whether it sits at the top of the library,
    /// whether it is an album, and which field a search in it looks at ("Album", "Artist", or ""
    /// for the title).
    /// </summary>
    public class ContainerInfo
    {
        public string SearchKey { get; set; }
        public bool IsTop { get; set; }
        public bool IsAlbum { get; set; }
    }
}

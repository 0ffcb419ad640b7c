namespace Aldalix
{
    // The latest release record, as whatsnew.json on the release server holds it.
    class Release
    {
        public string Title { get; set; }
        public string Filename { get; set; }
        public string Owner { get; set; }
        public string ReleaseType { get; set; }
        public string Platform { get; set; }
        public string BBSSoft { get; set; }
        public string ReleaseDate { get; set; }
        public string Desc { get; set; }
        public string Desc2 { get; set; }
        public string Desc3 { get; set; }
        public string Desc4 { get; set; }
    }
}

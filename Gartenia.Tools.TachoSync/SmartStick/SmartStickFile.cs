namespace Gartenia.Tools.TachoSync.SmartStick
{
    /// <summary>
    /// A file read from the SmartStick, uploaded like a container file.
    /// </summary>
    public class SmartStickFile
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
}

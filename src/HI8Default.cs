namespace ZennoRix.Tools {
    /// <summary>
    /// The library's own default resources (HI8Default.resx), used when the calling assembly has none
    /// </summary>
    public class HI8Default {
    }
}

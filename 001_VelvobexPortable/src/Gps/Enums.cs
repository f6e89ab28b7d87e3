namespace Velvobex.Portable.Gps
{
    /// <summary>
    /// The values are packed as 32-bit ARGB with the alpha in the top byte.
    /// Transparent does not follow the 0xff alpha pattern of the other members.
    /// </summary>
    public enum GpxColor : uint
    {
        Black = 0xff000000u
       , DarkRed = 0xff8b0000u
       , DarkGreen = 0xff008b00u
       , DarkYellow = 0xff8b8b00u
       , DarkBlue = 0xff00008bu
       , DarkMagenta = 0xff8b008bu
       , DarkCyan = 0xff008b8bu
       , LightGray = 0xffd3d3d3u
       , DarkGray = 0xffa9a9a9u
       , Red = 0xffff0000u
       , Green = 0xff00b000u
       , Yellow = 0xffffff00u
       , Blue = 0xff0000ffu
       , Magenta = 0xffff00ffu
       , Cyan = 0xff00ffffu
       , White = 0xffffffffu
       , Transparent = 0xffffffu
    }

    /// <summary>
    /// None is 0, so it is the default for an unset field.
    /// </summary>
    public enum GpxObjectType
    {
        None
       ,Attributes
       ,Metadata
       ,WayPoint
       ,Route
       ,Track
    }
}

namespace Main.Rendering
{
    public enum eGeneralTextureSize : int
    {
        p512 = 0,
        p1024,
        p2048,
        p4096,
    }
}

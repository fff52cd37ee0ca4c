namespace Main.Rendering
{
    public interface IOrthoBoundingRenderer
    {
    }
}

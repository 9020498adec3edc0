// Stand-in for the Unity engine: not the real code, written from the plug-in's callers.
namespace UnityEngine.UI;

public class Image : Behaviour
{
    public Sprite sprite;
    public Color color = Color.white;
}

// Doublure de test de PresentationFramework (voir le .csproj) : types valeur seulement.
namespace System.Windows;

public struct Thickness
{
    public double Left, Top, Right, Bottom;
}

public enum VerticalAlignment { Top, Center, Bottom, Stretch }

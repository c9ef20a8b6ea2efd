using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace DalbeDor.App;

/// <summary>
/// Écran d'accueil affiché pendant la préparation de l'application : animation
/// de démarrage et phrase d'étape qui change.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // L'animation démarre tout de suite — c'est le signe de vie.
            (Resources["Dessin"] as Storyboard)?.Begin(this, isControllable: true);
            var apparition = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260));
            BeginAnimation(Window.OpacityProperty, apparition);
        };
    }

    /// <summary>Phrase courante, par exemple « Préparation de la connexion… ».</summary>
    public void Etape(string texte)
    {
        // Invoke lets other threads update the text; any failure is ignored so startup carries on.
        try { Dispatcher.Invoke(() => TxtEtape.Text = texte); } catch { }
    }

    /// <summary>Disparition douce avant d'ouvrir la fenêtre principale.</summary>
    public void FermerEnDouceur()
    {
        try
        {
            var disparition = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            // The window closes only once the fade has finished.
            disparition.Completed += (_, _) => { try { Close(); } catch { } };
            BeginAnimation(Window.OpacityProperty, disparition);
        }
        catch { try { Close(); } catch { } }
    }
}

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FORTNITE_OPTIMIZER
{
    public partial class App : Application
    {
        // Textos de la interfaz en español → inglés (para Windows en cualquier otro idioma)
        private static readonly Dictionary<string, string> English = new()
        {
            { "Iniciar con Windows", "Start with Windows" },
            { "Minimizar a la bandeja", "Minimize to tray" },
            { "JUEGO ABIERTO — CIÉRRALO", "GAME OPEN — CLOSE IT" },
            { "⚡  LANZAR Y OPTIMIZAR FORTNITE", "⚡  LAUNCH AND OPTIMIZE FORTNITE" },
            { "⚡  LANZAR Y OPTIMIZAR", "⚡  LAUNCH AND OPTIMIZE" },
            { "⚡  OPTIMIZANDO TODO EL PC...", "⚡  OPTIMIZING THE WHOLE PC..." },
            { "📸  Guardando estado del sistema...", "📸  Saving system state..." },
            { "⏳  1. CPU — Desafixando núcleos + Temporizadores", "⏳  1. CPU — Unparking cores + Timers" },
            { "⏳  3. Windows — 0 Telemetría + Plan de energía", "⏳  3. Windows — 0 Telemetry + Power plan" },
            { "⏳  4. Red — DNS AWS + Parámetros Epic Games", "⏳  4. Network — AWS DNS + Epic Games parameters" },
            { "⏳  5. Limpieza de caché — Lanzando Fortnite...", "⏳  5. Cache cleanup — Launching Fortnite..." },
            { "⏳  6. Seleccionando mejor ruta...", "⏳  6. Selecting best route..." },
            { "⏳  7. Texturas Plastilina (Nvidia Profile Inspector)", "⏳  7. Clay textures (Nvidia Profile Inspector)" },
            { "🌐  6. Seleccionando la mejor ruta para el servidor de Fortnite...", "🌐  6. Selecting the best route to the Fortnite server..." },
            { "🛑  DETENER OPTIMIZACIÓN", "🛑  STOP OPTIMIZATION" },
            { "🛑  RESTAURANDO...", "🛑  RESTORING..." },
            { "⏳  1. Eliminando comandos del lanzador Epic Games", "⏳  1. Removing Epic Games launcher commands" },
            { "⏳  2. Restableciendo latencia y temporizadores (Windows)", "⏳  2. Resetting latency and timers (Windows)" },
            { "⏳  3. Devolviendo procesos y CPU a estado normal", "⏳  3. Returning processes and CPU to normal" },
            { "⏳  4. Restaurando plan de energía y Windows", "⏳  4. Restoring power plan and Windows" },
            { "⏳  5. Revirtiendo DNS y vaciando caché", "⏳  5. Reverting DNS and clearing cache" },
            { "⏳  6. Restaurando Texturas Nvidia", "⏳  6. Restoring Nvidia textures" },
            { "🇫🇷 París (Francia): Calculando...", "🇫🇷 Paris (France): Calculating..." },
            { "🇬🇧 Londres (UK): Calculando...", "🇬🇧 London (UK): Calculating..." },
            { "🇩🇪 Frankfurt (Alemania): Calculando...", "🇩🇪 Frankfurt (Germany): Calculating..." }
        };

        public static string T(string text)
        {
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es") return text;
            return English.TryGetValue(text, out string? english) ? english : text;
        }

        public static void TranslateWindow(Window window)
        {
            window.Title = T(window.Title);
            Translate(window);
        }

        // Recorre el árbol lógico (el Popup de ajustes incluido)
        private static void Translate(DependencyObject node)
        {
            if (node is TextBlock textBlock) textBlock.Text = T(textBlock.Text);
            else if (node is Button button && button.Content is string content) button.Content = T(content);

            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                Translate(child);
        }
    }
}

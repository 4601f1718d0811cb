// Stand-in for the front program's screens: popups are printed and the answers to dialogs are
// read as lines from the host's input.
using System;
using System.IO;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Host
{
    public class ConsoleViewManager : IViewManager
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public ConsoleViewManager(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public void ShowOkPopup(string title, string text) => output.WriteLine($"[{title}]\n{text}");

        public void ShowErrorPopup(string text) => output.WriteLine($"[Ошибка] {text}");

        public bool ShowYesNoPopup(string title, string text, string textAfterButtons) => Ask($"[{title}]\n{text}\n(да/нет)");

        public bool ShowYesNoPopup(string title, string text, string yesButtonText, string noButtonText) =>
            Ask($"[{title}]\n{text}\n({yesButtonText}: да / {noButtonText}: нет)");

        /// <summary>
        /// This stub ignores types and only reads a line: an integer gives a number result and
        /// anything else gives null, whereas the front's dialog accepts the kinds of input that
        /// types names.
        /// </summary>
        public InputDialogResult ShowInputDialog(string title, InputDialogTypes types, int? initialNumber)
        {
            output.WriteLine($"[{title}] ({initialNumber})");
            return int.TryParse(input.ReadLine(), out var number) ? new NumberInputDialogResult(number) : null;
        }

        public InputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings, string initialText)
        {
            output.WriteLine($"[{title}] {settings?.TabTitleNumericString}");
            var line = input.ReadLine();
            return string.IsNullOrEmpty(line) ? null : new StringInputDialogResult(line);
        }

        private bool Ask(string text)
        {
            output.WriteLine(text);
            var answer = input.ReadLine()?.Trim().ToLower();
            return answer == "да" || answer == "y" || answer == "yes";
        }
    }
}

/*
 * View model for inserting ${tag} placeholders into whichever TextBox was last registered through
 * SetFocusCmd. Two tag lists are offered, each with its own selected tag and insert command, and
 * both commands share the same target box and insertion steps. The commands are created lazily on
 * first access and can run only once a box has been registered.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Standard.Extensions;
using SymeBex.Extensions;

namespace SoldeNia.Core.Desktop.ViewModels
{
    public class TagsVM : ObservableObject
    {
        public ObservableCollection<string> Tags { get; } = new ObservableCollection<string>();

        public ObservableCollection<string> RayfinTags { get; } = new ObservableCollection<string>();

        public TagsVM()
        {
            Tags.AddRange(
                new[]
                {
                    "YYYY",
                    "YY",
                    "MM",
                    "DD",
                    "HOUR",
                    "MINUTE",
                    "SECOND",
                    "ms",
                    "fff",
                    "type",
                    "channel",
                    "channelname",
                    "channelnumber"
                }
            );

            RayfinTags.AddRange(
                new[]
                {
                    "yyyy",
                    "YY",
                    "MM",
                    "dd",
                    "HH",
                    "mm",
                    "ss",
                    "ms",
                    "fff"
                }
            );

            // Reading InsertCmd here creates the command through its lazy getter before raising
            // CanExecuteChanged.
            InsertCmd?.RaiseCanExecuteChanged();
        }

        private TextBox focused;
        private RelayCommand insertCmd;
        private RelayCommand<TextBox> setFocusCmd;
        private string selectedTag;
        private RelayCommand rayfinInsertCmd;
        private string rayfinSelectedTag;

        public string SelectedTag { get => selectedTag; set => Set(ref selectedTag, value); }
        public string RayfinSelectedTag { get => rayfinSelectedTag; set => Set(ref rayfinSelectedTag, value); }

        public RelayCommand RayfinInsertCmd
        {
            get =>
                rayfinInsertCmd ?? (
                    rayfinInsertCmd = new RelayCommand(
                        () =>
                        {
                            // A null RayfinSelectedTag concatenates as empty text, inserting
                            // "${}".
                            var text = "${" + RayfinSelectedTag + "}";
                            // The caret is clamped into 0..Text.Length so Insert is never given an
                            // index past the end of the text.
                            var caretPos = focused.CaretIndex.Clamp(0, focused.Text.Length);

                            focused.Text = focused.Text.Insert(caretPos, text);

                            // Example: text "abcd" with caret 2 and tag MM becomes "ab${MM}cd",
                            // and the caret moves 2 + 5 = 7, just after the closing brace.
                            caretPos += text.Length;
                            focused.CaretIndex = caretPos;

                            // Returns keyboard focus to the box so typing continues at the new
                            // caret.
                            focused.Focus();
                        },
                        () => focused != null
                    )
                );
        }

        public RelayCommand InsertCmd
        {
            get =>
                insertCmd ?? (
                    insertCmd = new RelayCommand(
                        () =>
                        {
                            // Same steps as RayfinInsertCmd, using SelectedTag from the Tags list.
                            var text = "${" + SelectedTag + "}";
                            var caretPos = focused.CaretIndex.Clamp(0, focused.Text.Length);

                            focused.Text = focused.Text.Insert(caretPos, text);

                            caretPos += text.Length;
                            focused.CaretIndex = caretPos;

                            focused.Focus();
                        },
                        () => focused != null
                    )
                );
        }

        /// <summary>
        /// Records the box that later insertions target and re-evaluates whether InsertCmd can run.
        /// </summary>
        public RelayCommand<TextBox> SetFocusCmd { get => setFocusCmd ?? (setFocusCmd = new RelayCommand<TextBox>(e => { focused = e; InsertCmd?.RaiseCanExecuteChanged(); })); }

    }
}

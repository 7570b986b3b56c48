/*
 * Gathers the distinct presentations that the inputs currently have selected and opens an
 * access-code dialog with one entry per presentation. When StartInputsCmd runs, it starts every
 * input linked to a presentation that is started and whose entered code matches.
 * CreateAccessCodeEntries must run first, because StartInputs does nothing while Presentations is
 * empty. Presentations and IsDialogOpen are the state the dialog binds to, and changes to the
 * collection go through the dispatcher.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Standard.Models;
using DravaFen.Extensions;
using DravaFen.Models;
using DravaFen.ViewModels;
using SymeBex.Enums;
using SymeBex.Extensions;
using SymeBex.Interfaces;
using SymeBex.Models;
using SymeBex.FenreRia.Enums;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using System.Collections.ObjectModel;
using SoldeNia.Standard.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Services;

public class AccessCodeService : ObservableObject
{
    private readonly IDispatcher dispatcher;
    private readonly IEnumerable<InputMonitorService> inputMonitorServices;
    private readonly IEnumerable<PresentationInputVM> inputs;
    private readonly TransitionerService transitioner;
    private readonly IEnumerable<PriorityVideo> videos;

    private bool isDialogOpen;
    private RelayCommand startInputsCmd;

    #region Constructor

    public AccessCodeService(IEnumerable<PresentationInputVM> inputs, IEnumerable<PriorityVideo> videos, TransitionerService transitioner, IEnumerable<InputMonitorService> inputMonitorServices, IDispatcher dispatcher)
    {
        this.inputs = inputs;
        this.videos = videos;
        this.transitioner = transitioner;
        this.inputMonitorServices = inputMonitorServices;
        this.dispatcher = dispatcher;
    }

    #endregion Constructor

    /// <summary>
    /// Filled by CreateAccessCodeEntries. Each entry pairs a presentation with the code typed in
    /// for it, and StartInputs compares that code with the presentation's own AccessCode.
    /// </summary>
    public ObservableCollection<PresentationAccessCodeEntry> Presentations { get; } = [];

    #region Accessors

    public bool IsDialogOpen
    {
        get => isDialogOpen;
        set => Set(ref isDialogOpen, value);
    }



    #endregion Accessors

    #region Command Properties

    /// <summary>
    /// Created on first read and then cached; the false argument is MvvmLight's keepTargetAlive
    /// flag.
    /// </summary>
    public RelayCommand StartInputsCmd => startInputsCmd ?? (startInputsCmd = new RelayCommand(() => { StartInputs(); }, false));

    #endregion Command Properties

    #region Invokers

    public void CreateAccessCodeEntries()
    {
        // Inputs with no selected presentation are dropped, and Distinct turns several inputs that
        // share one presentation into a single entry. The query is deferred, so it is enumerated
        // again inside the dispatcher call below.
        var presentations = inputs.Select(i => i.SelectedPresentation?.Presentation).Where(p => p != null).Distinct();

        if (!presentations.Any())
        {
            return;
        }

        IsDialogOpen = true;

        // Clearing first stops entries from an earlier opening of the dialog from piling up. The
        // observable collection is changed on the dispatcher thread.
        dispatcher.Invoke(() =>
        {
            Presentations.Clear();
            Presentations.AddRange(presentations.Select(p => new PresentationAccessCodeEntry { Presentation = p }));
        });
    }

    #endregion Invokers

    #region Methods

    private void StartInputs()
    {
        IsDialogOpen = false;

        if (!Presentations.Any())
        {
            return;
        }

        dispatcher.Invoke(async () =>
        {
            foreach (var item in Presentations)
            {
                var inputsLinkedToPresentation = inputs.Where(i => i?.SelectedPresentation?.Presentation.Id == item.Presentation.Id);

                foreach (var input in inputsLinkedToPresentation)
                {
                    // A wrong code or a presentation that has not started unlinks the input
                    // instead of starting it.
                    if (item.Presentation.AccessCode != item.AccessCode || !item.Presentation.IsStarted)
                    {
                        input.SelectedPresentation = null;
                        continue;
                    }

                    // Assumes inputs are numbered from 1 in the same order as
                    // inputMonitorServices, so an input with Id 3 selects the third service.
                    inputMonitorServices.ToArray()[input.Id - 1].SelectInputCmd.Execute(input);

                    input.AccessCode = item.AccessCode;

                    // Inputs start one at a time, and each is awaited before the next one begins.
                    await input.StartAsync(item.Presentation);
                }
            }
        });
    }

    #endregion Methods
}

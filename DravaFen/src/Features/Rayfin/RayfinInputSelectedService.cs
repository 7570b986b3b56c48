/*
 * Decides whether the selected video input is the Rayfin camera, reading the priority video's
 * selected input afresh on each check and keeping no state of its own. The constructor wires
 * handlers to every input monitor's selection and start changes and to the priority video
 * service's property changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Reflection.Metadata.Ecma335;
using System.Security.RightsManagement;
using System.Security.Principal;
using DravaFen.Services;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin
{
    public class RayfinInputSelectedService
    {
        private readonly PriorityVideoService priorityVideoService;
        private readonly RayfinDetectionService rayfinDetection;

        /// <summary>
        /// Subscribes to every input monitor and the priority video service; the handlers only
        /// write a blank console line.
        /// </summary>
        public RayfinInputSelectedService(
            IEnumerable<InputMonitorService> inputServices,
            RayfinDetectionService rayfinDetection,
            PriorityVideoService priorityVideoService)
        {
            this.rayfinDetection = rayfinDetection;
            this.priorityVideoService = priorityVideoService;
            priorityVideoService.PropertyChanged += PriorityVideoService_PropertyChanged;
            foreach (var monitor in inputServices)
            {
                // Each monitor gets both handlers, and none are detached, so the publishers keep
                // this service reachable for as long as they are.
                monitor.SelectedInputTypeChanged += Ims_SelectedInputTypeChanged;
                monitor.IsStartedChanged += InputService_IsStartedChanged;
            }

        }

        /// <summary>
        /// Returns false whenever the selected input is started or its start state is unknown; only
        /// an explicitly stopped input named "rayfin" counts.
        /// </summary>
        private bool GetIsRayfinInputSelected()
        {
            // Only SelectedInput is null-checked; PriorityVideo and its InputMonitorService must
            // already be non-null here.
            if (priorityVideoService.PriorityVideo.InputMonitorService.SelectedInput == null) { return false; } 
            // IsStarted is nullable, so both true and null take this early return.
            if (priorityVideoService.PriorityVideo.InputMonitorService.SelectedInput.IsStarted != false) { return false; }

            // The match uses the input's ToString text lowercased with the current culture, so
            // "Rayfin" and "RAYFIN" both qualify.
            return priorityVideoService.PriorityVideo.InputMonitorService.SelectedInput.ToString().ToLower() == "rayfin";
        }

        private void Ims_SelectedInputTypeChanged(object? sender, IPreviewInputVM e)
        {
            Console.WriteLine();
        }

        private void InputService_IsStartedChanged(object? sender, bool? e)
        {
            Console.WriteLine();
        }

        private void PriorityVideoService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            Console.WriteLine();
        }
    }
}

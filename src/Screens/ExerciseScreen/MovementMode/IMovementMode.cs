/*
 * Contract for a movement mode that adds to its user interface members: allowed protocol types, a
 * readiness check, device setup for a set, checklist entries, e-stop handling, and saving its data
 * into a set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.Calibration;
using Galroza.Screens.ExerciseScreen.Protocol;
using Galroza.Screens.ExerciseScreen.SetPositions;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Services.ForceCell.Model;
using Galroza.Util.Exceptions;

namespace Galroza.Screens.ExerciseScreen.MovementMode {
    public interface IMovementMode : IUserInterface, INotifyPropertyChanged, IDisposable {
        IReadOnlyList<ProtocolType> ProtocolsAllowed { get; }
        void SaveDataToSet(ExerciseSet set);
        bool IsReady();
        /// <summary>
        /// useProtocolFromSet is false when callers omit it.
        /// </summary>
        Task InitDeviceRelatedValues(ExerciseSet exerciseSet, bool useProtocolFromSet = false);
        void AddChecklistItems(Checklist checklist);
        void EstopStatusChanged(EstopStatus newStatus);
        bool TareInsteadOfCalibrate { get; }
        void OnSetStarted();
    }
}

/*
 * Declares a disposable three-axis sample positioner that holds one ISampleMoverMotor per axis. It
 * tracks actual, target and maximum positions per axis and converts between positions and steps.
 * It also switches between sample-mover and microscopy preparation. Because it extends
 * INotifyPropertyChanged, changes to its many settable properties can be observed through
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace EvmeVia.Abstractions
{
    public interface ISampleMover : IDisposable, INotifyPropertyChanged
    {
        void Initialize();
        List<string> NotFoundDevices { get; set; }
        string ConfigSection { get; set; }
        bool Connected { get; set; }
        bool AcceptsMotionCommands { get; set; }
        bool IsPresetRunning { get; set; }
        string PresetName { get; set; }
        bool IsInMicrons { get; set; }
        string Units { get; set; }
        /// <summary>
        /// Read-only, unlike the other flags here; the GoTo methods on this interface take only X
        /// and Y coordinates.
        /// </summary>
        bool IsMotionInZSupported { get; }
        bool IsForMicroscopy { get; set; }
        bool IsReseting { get; set; }
        int StepperSampleMoverX { get; set; }
        int StepperSampleMoverY { get; set; }
        int StepperSampleMoverZ { get; set; }
        double MaximumPositionX { get; set; }
        double MaximumPositionY { get; set; }
        double MaximumPositionZ { get; set; }
        double ActualPositionX { get; set; }
        double ActualPositionY { get; set; }
        double ActualPositionZ { get; set; }
        double TargetPositionX { get; set; }
        double TargetPositionY { get; set; }
        double TargetPositionZ { get; set; }
        ISampleMoverMotor SampleXMotor { get; set; }
        ISampleMoverMotor SampleYMotor { get; set; }
        ISampleMoverMotor SampleZMotor { get; set; }
        double MaximumVelocity { get; set; }

        void SetVelocity(double velocity);
        /// <summary>
        /// These conversions take no axis argument, unlike the per-motor PositionToSteps and
        /// StepsToPosition on ISampleMoverMotor.
        /// </summary>
        int PositionToSteps(double x);
        double StepsToPosition(int steps);
        void GoToZero();
        void GoToPointXYAndWaitForStop(double x, double y);
        void GoToPointXY(double x, double y);
        void SetCurrentPosizionToZeroXYZ();
        void PrepareForSampleMover();
        void PrepareForMicroscopy();
    }
}

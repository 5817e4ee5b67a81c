/*
 * Declares one axis motor of a sample positioner. It exposes actual, target and maximum position,
 * and converts between positions and steps using settable reference, offset and slope values.
 * Moves can be issued with or without waiting, and there are continuous runs and separate
 * microscopy acceleration.
 */
using System.ComponentModel;

namespace EvmeVia.Abstractions
{
    public interface ISampleMoverMotor
    {
        double Acceleration { get; set; }
        double AccelerationMicroscopy { get; set; }
        bool Connected { get; set; }
        double ActualPosition { get; set; }
        bool IsBusy { get; set; }
        bool IsMotionReversed { get; set; }
        bool IsPositionReversed { get; set; }
        int MotorIndex { get; set; }
        string Model { get; set; }
        double MaximumPosition { get; set; }

        double RunSpeed { get; }
        double StepsToPositionReference { get; set; }
        double StepsToPositionOffset { get; set; }
        double StepsToPositionSlope { get; set; }
        double TargetPosition { get; set; }

        /// <summary>
        /// The event is declared directly instead of through INotifyPropertyChanged, so this
        /// interface type cannot be treated as that interface.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        void Dispose();
        void GoTo(double position);
        void GoToAndWaitForStop(double position);
        int PositionToSteps(double position);
        void PrepareForMicroscopy();
        void PrepareForSampleMover();
        /// <summary>
        /// The speed argument defaults to -1.0 when omitted, for both RunForwardStart and
        /// RunReverseStart.
        /// </summary>
        void RunForwardStart(double speed = -1.0);
        void RunReverseStart(double speed = -1.0);
        void RunStop();
        void SetCurrentPositionToZero();
        double StepsToPosition(int steps);
        void UpdateActualPosition();
        void WaitForStop();
    }
}

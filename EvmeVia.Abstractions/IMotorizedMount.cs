/*
 * Declares a two-axis motorized mount with X and Y step positions and X and Y port numbers. It
 * supports absolute moves, saving and returning to a stored position, continuous runs per axis,
 * and waiting for motion to stop.
 */
namespace EvmeVia.Abstractions
{
    public interface IMotorizedMount
    {
        bool Connected { get; }
        bool IsBusy { get; set; }
        bool IsActive { get; set; }
        bool IsPositionSaved { get; set; }
        string Name { get; set; }
        int NumberInPath { get; set; }
        double RunSpeed { get; set; }
        string Type { get; set; }
        string Id { get; }
        string Alias { get; set; }
        int GetPositionX();
        int GetPositionY();
        int PortX { get; set; }
        int PortY { get; set; }

        void Initialize();
        /// <summary>
        /// Dispose is a plain member here, not inherited from IDisposable, so a variable of this
        /// interface type cannot be used in a using statement.
        /// </summary>
        void Dispose();
        void SaveCurrentPosition();
        void GoToSavedPosition();
        void GoTo(int stepsX, int stepsY);
        /// <summary>
        /// Variant of GoTo named as non-blocking; WaitForStop is the member to call when the caller
        /// needs the move finished.
        /// </summary>
        void GoToNotBlocking(int stepsX, int stepsY);
        void GoToZero();
        void RaiseAcceleration();
        void RestoreAcceleration();
        void MoveBySteps(int index, int steps);
        void Run(int index, double speed);
        void RunForwardStart(int index);
        void RunReverseStart(int index);
        void SetAcceleration(double accel);
        void RunStop(int index);
        void WaitForStop();
        void WaitForStop(int index);
    }
}

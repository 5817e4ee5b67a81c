/*
 * Declares the control surface of a multi-motor stepper board: identity strings, board and motor
 * names, motion commands, stops, limit-switch settings and driver parameters. Most methods take a
 * motor index as their first argument. Initialize, the board name, version queries and
 * ResetAllWarningFlags are board-wide. Several settings come in two forms: a raw uint value, and a
 * physical double in steps per second or steps per second squared.
 */
using System.Collections.Generic;

namespace EvmeVia.Abstractions
{
    public interface IMotorBoard
    {
        bool IsConnected { get; }
        string FirmwareVersion { get; }
        string HardwareVersion { get; }
        string SerialNumber { get; }
        int StepDivider { get; set; }
        int NumberOfMotors { get; set; }

        string GetBoardName();
        void SetBoardName(string name);
        string GetMotorName(int index);
        void SetMotorName(int index, string name);
        double GetAcceleration(int index);
        /// <summary>
        /// Writes four compensation values to out parameters, in the same order that
        /// SetBemfCompensationParameters takes them.
        /// </summary>
        void GetBemfCompensationParameters(int index, out uint INT_SPEED, out uint ST_SLP, out uint FN_SLP_ACC, out uint FN_SLP_DEC);
        int GetCurrentPosition(int index);
        int GetMark(int motorIndex);
        void SetMark(int motorIndex, int steps);
        double GetCurrentSpeed(int index);
        double GetDeceleration(int index);
        /// <summary>
        /// Reports the position split into a step part and a microstep part through two out
        /// parameters.
        /// </summary>
        void GetElectricalPosition(int index, out int step, out int microStep);
        /// <summary>
        /// Returns a bool and writes the version string to an out parameter. The FirmwareVersion
        /// property exposes the same kind of value without the bool.
        /// </summary>
        bool GetFirmwareVersion(out string strFirmwareVersion);
        bool GetHardwareVersion(out string strHardwareVersion);
        int GetLimitswitchEnable(int index);
        int GetLimitswitchInversion(int index);
        int GetLimitswitchStatus(int index);
        bool GetLimitswitchSwapping(int index);
        int GetMinSpeed(int index);
        int GetMaxSpeed(int index);
        int GetFullStepSpeed(int index);
        double GetMaximumSpeed(int index);
        /// <summary>
        /// Besides the speed, writes to an out flag whether low-speed optimization is enabled; the
        /// double overload of SetMinimumSpeed takes the same flag.
        /// </summary>
        double GetMinimumSpeed(int index, out bool isLowSpeedOptimizationEnabled);
        void GetOcdThreshold(int index, out uint OCD_TH);
        void GetStallThreshold(int index, out uint STALL_TH);
        uint GetStepMode(int index);
        /// <summary>
        /// Each status query has two overloads: one returns a list of MotorState values, and the
        /// other writes a raw int to an out parameter.
        /// </summary>
        List<MotorState> GetStepperStatus(int index);
        void GetStepperStatus(int index, out int STATUS);
        List<MotorState> GetStepperStatusAndResetWarnings(int index);
        void GetStepperStatusAndResetWarnings(int index, out int STATUS);
        void GetThermalParameters(int index, out uint K_THERM);
        void GetVoltageCoefficients(int index, out uint KVAL_HOLD, out uint KVAL_RUN, out uint KVAL_ACC, out uint KVAL_DEC);
        void GoTo(int index, int position);
        /// <summary>
        /// Overload of GoTo with an explicit direction flag alongside the target position.
        /// </summary>
        void GoTo(int index, int position, bool isDirectionReverse);
        void HardStop(int index);
        void Initialize(int baseId);
        void MoveForward(int index, uint steps);
        void MoveReverse(int index, uint steps);
        bool ResetAllWarningFlags();
        void ResetPosition(int index);
        void RunForward(int index, double speedStepPerSecond);
        void RunReverse(int index, double speedStepPerSecond);
        void SetAcc(int index, uint acc);
        int GetAcc(int index);
        void SetDec(int index, uint dec);
        int GetDec(int index);
        void SetConfig(int index, uint config);
        int GetConfig(int index);
        void SetAlarmEn(int index, uint alarmEn);
        int GetAlarmEn(int index);
        /// <summary>
        /// Counterpart of SetAcc that takes a double in steps per second squared instead of a raw
        /// uint.
        /// </summary>
        void SetAcceleration(int index, double accStepsPerSecondSquared);
        void SetBemfCompensationParameters(int index, uint INT_SPEED, uint ST_SLP, uint FN_SLP_ACC, uint FN_SLP_DEC);
        void SetCurrentPosition(int index, int positionInt);
        void SetDeceleration(int index, double decStepsPerSecondSquared);
        void SetFullStepSpeed(int index, uint fsSpd);
        void SetHardHiZ(int index);
        void SetHardHiZAndWait(int index);
        void SetLimitswitchEnable(int index, int enableFlag);
        void SetLimitswitchInversion(int index, int enableFlag);
        void SetLimitswitchSwapping(int index, bool isSwapped);
        /// <summary>
        /// Maximum speed can be set as a double in steps per second or as a raw uint value; minimum
        /// speed has the same two forms.
        /// </summary>
        void SetMaximumSpeed(int index, double speedStepsPerSecond);
        void SetMaximumSpeed(int index, uint MAX_SPEED);
        void SetMinimumSpeed(int index, uint MIN_SPEED);
        void SetMinimumSpeed(int index, double speedStepsPerSecond, bool isLowSpeedOptimizationEnabled);
        void SetOcdThreshold(int index, uint OCD_TH);
        void SetStallThreshold(int index, uint STALL_TH);
        void SetStepMode(int index, uint stepMode);
        void SetThermalParameters(int index, uint K_THERM);
        void SetVoltageCoefficients(int index, uint KVAL_HOLD, uint KVAL_RUN, uint KVAL_ACC, uint KVAL_DEC);
        void SoftStop(int index);
    }
}

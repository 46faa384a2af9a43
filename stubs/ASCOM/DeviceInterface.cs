/*
 * Stand-in for the ASCOM platform's telescope interfaces and enums (ASCOM.DeviceInterface). Only
 * the members the driver implements and its clients call are declared; the enum values are the
 * platform's own numbers, so a value such as DriveRates 0 means sidereal here as it does there.
 */
using System;
using System.Collections;

namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// Lacks the platform's driveKing (3), so Enum.Parse of that name throws ArgumentException
    /// here, while the platform's enum accepts it.
    /// </summary>
    public enum DriveRates
    {
        driveSidereal = 0,
        driveLunar = 1,
        driveSolar = 2
    }

    public enum PierSide
    {
        pierUnknown = -1,
        pierEast = 0,
        pierWest = 1
    }

    public enum GuideDirections
    {
        guideNorth = 0,
        guideSouth = 1,
        guideEast = 2,
        guideWest = 3
    }

    public enum TelescopeAxes
    {
        axisPrimary = 0,
        axisSecondary = 1,
        axisTertiary = 2
    }

    /// <summary>
    /// Declares only algGermanPolar, while the platform also defines algAltAz (0) and algPolar (1),
    /// so parsing those names throws here.
    /// </summary>
    public enum AlignmentModes
    {
        algGermanPolar = 2
    }

    /// <summary>
    /// Declares only equTopocentric, while the platform also defines equOther (0), equJ2000 (2),
    /// equJ2050 (3) and equB1950 (4).
    /// </summary>
    public enum EquatorialCoordinateType
    {
        equTopocentric = 1
    }

    public interface IRate : IDisposable
    {
        double Maximum { get; set; }
        double Minimum { get; set; }
    }

    /// <summary>
    /// A one-based collection of rate ranges for one axis.
    /// </summary>
    public interface IAxisRates : IEnumerable, IDisposable
    {
        int Count { get; }
        IRate this[int index] { get; }
    }

    /// <summary>
    /// A one-based collection of the tracking rates a mount accepts.
    /// </summary>
    public interface ITrackingRates : IEnumerable, IDisposable
    {
        int Count { get; }
        DriveRates this[int index] { get; }
    }

    /// <summary>
    /// The telescope surface a client program calls.
    /// </summary>
    public interface ITelescopeV3 : IDisposable
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        void SetupDialog();
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);

        AlignmentModes AlignmentMode { get; }
        double Altitude { get; }
        double ApertureArea { get; }
        double ApertureDiameter { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        double Azimuth { get; }
        bool CanFindHome { get; }
        bool CanPark { get; }
        bool CanPulseGuide { get; }
        bool CanSetDeclinationRate { get; }
        bool CanSetGuideRates { get; }
        bool CanSetPark { get; }
        bool CanSetPierSide { get; }
        bool CanSetRightAscensionRate { get; }
        bool CanSetTracking { get; }
        bool CanSlew { get; }
        bool CanSlewAltAz { get; }
        bool CanSlewAltAzAsync { get; }
        bool CanSlewAsync { get; }
        bool CanSync { get; }
        bool CanSyncAltAz { get; }
        bool CanUnpark { get; }
        double Declination { get; }
        double DeclinationRate { get; set; }
        bool DoesRefraction { get; set; }
        EquatorialCoordinateType EquatorialSystem { get; }
        double FocalLength { get; }
        double GuideRateDeclination { get; set; }
        double GuideRateRightAscension { get; set; }
        bool IsPulseGuiding { get; }
        double RightAscension { get; }
        double RightAscensionRate { get; set; }
        PierSide SideOfPier { get; set; }
        double SiderealTime { get; }
        double SiteElevation { get; set; }
        double SiteLatitude { get; set; }
        double SiteLongitude { get; set; }
        bool Slewing { get; }
        short SlewSettleTime { get; set; }
        double TargetDeclination { get; set; }
        double TargetRightAscension { get; set; }
        bool Tracking { get; set; }
        DriveRates TrackingRate { get; set; }
        ITrackingRates TrackingRates { get; }
        DateTime UTCDate { get; set; }

        void AbortSlew();
        IAxisRates AxisRates(TelescopeAxes axis);
        bool CanMoveAxis(TelescopeAxes axis);
        PierSide DestinationSideOfPier(double rightAscension, double declination);
        void FindHome();
        void MoveAxis(TelescopeAxes axis, double rate);
        void Park();
        void PulseGuide(GuideDirections direction, int duration);
        void SetPark();
        void SlewToAltAz(double azimuth, double altitude);
        void SlewToAltAzAsync(double azimuth, double altitude);
        void SlewToCoordinates(double rightAscension, double declination);
        void SlewToCoordinatesAsync(double rightAscension, double declination);
        void SlewToTarget();
        void SlewToTargetAsync();
        void SyncToAltAz(double azimuth, double altitude);
        void SyncToCoordinates(double rightAscension, double declination);
        void SyncToTarget();
        void Unpark();
    }
}

// Stand-in for the stitching library's per-tile registration state (Rendario.Stitching.Types).
namespace Rendario.Stitching.Types
{
    /// <summary>
    /// The registration state of an acquired tile as shown to the user.
    /// </summary>
    public class RegistrationDetails
    {
        /// <summary>
        /// A new, unregistered state. Each call returns a fresh instance, so it may be changed freely.
        /// </summary>
        public static RegistrationDetails Empty => new RegistrationDetails();

        /// <summary>
        /// True when the tile has registrations (or no neighbour to register to).
        /// </summary>
        public bool IsRegistered { get; set; }

        /// <summary>
        /// True when the tile's position was derived from a valid registration.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// True when the registrations disagree and the user should correct the position.
        /// </summary>
        public bool RequiresManualCorrection { get; set; }

        /// <summary>
        /// True when the registration to the left neighbour is valid.
        /// </summary>
        public bool LeftRegistrationIsValid { get; set; }

        /// <summary>
        /// True when the registration to the top neighbour is valid.
        /// </summary>
        public bool TopRegistrationIsValid { get; set; }

        /// <summary>
        /// True when the registration to the right neighbour is valid.
        /// </summary>
        public bool RightRegistrationIsValid { get; set; }

        /// <summary>
        /// True when the registration to the bottom neighbour is valid.
        /// </summary>
        public bool BottomRegistrationIsValid { get; set; }
    }
}

/*
 * Mutable record of one local-network device: address and description strings, role and risk
 * flags, and an integer sort key.
 */
namespace GarlaLia
{
    public class LanDeviceEntry
    {
        public string Name;
        public string Ip;
        public string Mac;
        public string Kind;
        public string Detail;
        public string ChipTranslation;
        public bool IsRouter;
        public bool IsSelf;
        public bool TrackerRisk;
        public bool CameraRisk;
        public bool IntruderRisk;
        public int SortOrder;
    }
}

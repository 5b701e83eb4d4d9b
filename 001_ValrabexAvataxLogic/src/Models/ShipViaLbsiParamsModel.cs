/*
 * Flags for adding freight and handling charges, plus a GetFreightOn text setting.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class ShipViaLbsiParamsModel
    {
        public bool AddFreight { get; set; }

        public bool AddHandlingCharges { get; set; }

        public string GetFreightOn { get; set; }
    }
}

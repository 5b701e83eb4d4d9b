/*
 * Branch settings entry whose constructor sets BranchId to -1 and both strings to empty, so a
 * fresh entry has no null names.
 */
namespace Valrabex.AvataxLogic.Models
{
    public class AvataxSettingsBranchesModel
    {
        public AvataxSettingsBranchesModel()
        {
            this.BranchId = -1;
            this.BranchName = "";
            this.FreightCode = "";
        }

        public int BranchId { get; set; }

        public string BranchName { get; set; }

        public string FreightCode { get; set; }
    }
}

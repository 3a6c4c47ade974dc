/*
 * Provides nine read-only properties that each pair a skin name with the lowercase form of that
 * name followed by a period. The class holds no state, and its properties can be read in any
 * order.
 */
using System.Windows.Forms;
using DevExpress.Skins;

using DevExpress.Utils;

namespace DevExpress.UserSkins {
	public class QuarevelEssentialsSkin {
        public QuarevelEssentialsSkin() { }
        /// <summary>
        /// Each read builds a new two-element array, so a caller that changes the returned array
        /// does not affect later reads.
        /// </summary>
        public string[] SkinInfo1 { get { return new string[2] { "EssentialsMainSkin", "essentialsmainskin." }; } }
        public string[] SkinInfo2 { get { return new string[2] { "EssentialsSecondarySkin", "essentialssecondaryskin." }; } }
        public string[] SkinInfo3 { get { return new string[2] { "EssentialsThirdSkin", "essentialsthirdskin." }; } }
        public string[] SkinInfo4 { get { return new string[2] { "EssentialsFourthSkin", "essentialsfourthskin." }; } }
        public string[] SkinInfo5 { get { return new string[2] { "EssentialsFifthSkin", "essentialsfifthskin." }; } }
        /// <summary>
        /// Entries six through nine have the same name-then-prefix shape as the first five.
        /// </summary>
        public string[] SkinInfo6 { get { return new string[2] { "GreenButtonPMERE", "greenbuttonpmere." }; } }
        public string[] SkinInfo7 { get { return new string[2] { "CancelButtonPMERE", "cancelbuttonpmere." }; } }
        public string[] SkinInfo8 { get { return new string[2] { "BrowseButtonPMERE", "browsebuttonpmere." }; } }
        public string[] SkinInfo9 { get { return new string[2] { "CropButtonPMERE", "cropbuttonpmere." }; } }
    }
    
}

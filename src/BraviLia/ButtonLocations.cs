/*
 * Gathers the 40 panel location buttons of a MainAssembly into one list.
 */
namespace BraviLia
{
    using System.Collections.Generic;
    using System.Windows.Controls;

    public static class ButtonLocations
    {
        #region SetPanelLocationButtons

        public static List<Button> SetPanelLocationButtons(MainAssembly ma)
        {
            // The order is fixed: the twenty F buttons from 00 to 43 come first (indices 0 to 19),
            // then the twenty B buttons in the same pattern (20 to 39), so a button's place in the
            // list follows from its name.
            return new List<Button>()
            {
                ma.btnF00, ma.btnF01, ma.btnF02, ma.btnF03,
                ma.btnF10, ma.btnF11, ma.btnF12, ma.btnF13,
                ma.btnF20, ma.btnF21, ma.btnF22, ma.btnF23,
                ma.btnF30, ma.btnF31, ma.btnF32, ma.btnF33,
                ma.btnF40, ma.btnF41, ma.btnF42, ma.btnF43,

                ma.btnB00, ma.btnB01, ma.btnB02, ma.btnB03,
                ma.btnB10, ma.btnB11, ma.btnB12, ma.btnB13,
                ma.btnB20, ma.btnB21, ma.btnB22, ma.btnB23,
                ma.btnB30, ma.btnB31, ma.btnB32, ma.btnB33,
                ma.btnB40, ma.btnB41, ma.btnB42, ma.btnB43
            };
        }
        #endregion
    }
}

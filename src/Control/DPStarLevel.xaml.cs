/*
 * Five-star rating control that keeps its level in tens, 10 per star, from 0 to 50. Setting
 * StarLevel checks star1 up to star level/10 and clears the rest. Each star's tap handler works
 * the other way: it reads the stored level and that star's checked state, fills or clears the
 * stars around it, and writes the level back. The setter and the tap handlers share the same
 * starLevel field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPStarLevel : UserControl
    {
        /// <summary>
        /// Current level; 0 means no star is checked.
        /// </summary>
        int starLevel = 0;
        public DPStarLevel()
        {
            InitializeComponent();
        }

        public int StarLevel
        {
            get { return starLevel; }
            // Only 0, 10, 20, 30, 40 and 50 change the stars. Any other value is stored but leaves
            // the checked states as they were. For example, 30 checks star1 to star3 and clears
            // star4 and star5.
            set
            {
                starLevel = value;
                switch (starLevel)
                {
                    case 0:
                        star5.IsCheck = false;
                        star4.IsCheck = false;
                        star3.IsCheck = false;
                        star2.IsCheck = false;
                        star1.IsCheck = false;
                        break;
                    case 10:
                        star5.IsCheck = false;
                        star4.IsCheck = false;
                        star3.IsCheck = false;
                        star2.IsCheck = false;
                        star1.IsCheck = true;
                        break;
                    case 20:
                        star5.IsCheck = false;
                        star4.IsCheck = false;
                        star3.IsCheck = false;
                        star2.IsCheck = true;
                        star1.IsCheck = true;
                        break;
                    case 30:
                        star5.IsCheck = false;
                        star4.IsCheck = false;
                        star3.IsCheck = true;
                        star2.IsCheck = true;
                        star1.IsCheck = true;
                        break;
                    case 40:
                        star5.IsCheck = false;
                        star4.IsCheck = true;
                        star3.IsCheck = true;
                        star2.IsCheck = true;
                        star1.IsCheck = true;
                        break;
                    case 50:
                        star5.IsCheck = true;
                        star4.IsCheck = true;
                        star3.IsCheck = true;
                        star2.IsCheck = true;
                        star1.IsCheck = true;
                        break;
                }
            }

        }

        /// <summary>
        /// Stars above the first are cleared. If the level was above 10, star1 is kept checked, so
        /// tapping it from a higher rating drops to one star rather than zero: 30 becomes 10.
        /// Otherwise the level follows star1's checked state, 10 if checked and 0 if not.
        /// </summary>
        private void star1_Tap(object sender, GestureEventArgs e)
        {
            star5.IsCheck = false;
            star4.IsCheck = false;
            star3.IsCheck = false;
            star2.IsCheck = false;
            if (starLevel > 10)
            {

                star1.IsCheck = true;

            }
            if (star1.IsCheck)
            {
                starLevel = 10;
            }
            else {
                starLevel = 0;
            }
        }

        /// <summary>
        /// Same pattern one star higher. A level above 20 keeps star2 checked and gives 20, and a
        /// checked star2 also checks star1. An unchecked star2 gives 10.
        /// </summary>
        private void star2_Tap(object sender, GestureEventArgs e)
        {
            star5.IsCheck = false;
            star4.IsCheck = false;
            star3.IsCheck = false;
            if (starLevel > 20)
            {

                star2.IsCheck = true;

            }
            if (star2.IsCheck)
            {
                star1.IsCheck = true;
                starLevel = 20;

            }
            else {
                starLevel = 10;
            }
        }

        private void star3_Tap(object sender, GestureEventArgs e)
        {
            star5.IsCheck = false;
            star4.IsCheck = false;

            if (starLevel > 30)
            {

                star3.IsCheck = true;

            }
            if (star3.IsCheck)
            {
                star1.IsCheck = true;
                star2.IsCheck = true;
                starLevel = 30;

            }
            else {
                starLevel = 20;
            }

        }

        /// <summary>
        /// A level of 50 keeps star4 checked and gives 40, while an unchecked star4 gives 30.
        /// </summary>
        private void star4_Tap(object sender, GestureEventArgs e)
        {
            star5.IsCheck = false;

            if (starLevel > 40)
            {

                star4.IsCheck = true;

            }
            if (star4.IsCheck)
            {
                star3.IsCheck = true;
                star2.IsCheck = true;
                star1.IsCheck = true;
                starLevel = 40;
            }
            else {
                starLevel = 30;
            }

        }

        /// <summary>
        /// There is no level check here. A checked star5 fills all the stars and gives 50. An
        /// unchecked one gives 40 and leaves star1 to star4 as they are.
        /// </summary>
        private void star5_Tap(object sender, GestureEventArgs e)
        {
            if (star5.IsCheck)
            {
                star4.IsCheck = true;
                star3.IsCheck = true;
                star2.IsCheck = true;
                star1.IsCheck = true;
                starLevel = 50;
            }
            else {
                starLevel = 40;
            }


        }


    }
}

/*
 * A toolbar drop-down button that lets the user pick one of ten languages, each menu item showing
 * a flag image and the language's own name. The constructor builds the items, labels each through
 * setItemNameAndImage and wires every item's Click to LanguageItem_Click. A click reads the
 * language back from the item's Tag and assigns Language. The Language setter relabels the button
 * itself with the same helper and raises OnLanguageChanged. Initialise runs first and sets English
 * before any handler can be attached, so that first change reaches no subscriber.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Upgrade_Utility
{
    class LanguageToolStripDropDownButton: ToolStripDropDownButton
    {
        /// <summary>
        /// Raised on every assignment to Language, including a click on the language already
        /// selected, since the setter does not compare old and new values.
        /// </summary>
        public event EventHandler OnLanguageChanged;
        ToolStripMenuItem englishToolStripMenuItem;
        ToolStripMenuItem frenchToolStripMenuItem;
        ToolStripMenuItem germanToolStripMenuItem;
        ToolStripMenuItem dutchToolStripMenuItem;
        ToolStripMenuItem espanolToolStripMenuItem;
        ToolStripMenuItem italianoToolStripMenuItem;
        ToolStripMenuItem polishToolStripMenuItem;
        ToolStripMenuItem portugueseToolStripMenuItem;
        ToolStripMenuItem russianToolStripMenuItem;
        ToolStripMenuItem chineseToolStripMenuItem;
        /// <summary>
        /// Backing field for Language; it is written only through the setter so the button's label
        /// and the event stay in step with it.
        /// </summary>
        private LanguageType languageType;
        public LanguageToolStripDropDownButton()
        {            
            // Initialise only touches the button, not the items, so it can run before they exist.
            // The ImageAlign it sets is then replaced by MiddleLeft further down.
            Initialise();
            this.germanToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.englishToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dutchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.espanolToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.frenchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.italianoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.polishToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.portugueseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.russianToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.chineseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            // The order of this array, not the order of creation above, decides the order of
            // entries in the menu: English first, Chinese last.
            this.DropDownItems.AddRange(new ToolStripItem[] { this.englishToolStripMenuItem,
                this.frenchToolStripMenuItem,
                this.germanToolStripMenuItem,
                this.dutchToolStripMenuItem,
                this.espanolToolStripMenuItem,
                this.italianoToolStripMenuItem,
                this.polishToolStripMenuItem,
                this.portugueseToolStripMenuItem,
                this.russianToolStripMenuItem,
                this.chineseToolStripMenuItem});
            this.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.ImageTransparentColor = System.Drawing.Color.Magenta;

            
            // AutoSize is switched off after this so the button keeps this 100 by 20 size whatever
            // language name it shows.
            this.Size = new System.Drawing.Size(100, 20);
            this.AutoSize = false;
            this.TextAlign = ContentAlignment.MiddleRight;
            
            this.germanToolStripMenuItem.Name = "germanToolStripMenuItem";
            this.germanToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            // Besides text and image, the helper stores the LanguageType in Tag, which
            // LanguageItem_Click later reads to know which language was picked.
            setItemNameAndImage(this.germanToolStripMenuItem, LanguageType.German);

            
            this.englishToolStripMenuItem.Name = "englishToolStripMenuItem";
            this.englishToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.englishToolStripMenuItem, LanguageType.English);
            
            this.espanolToolStripMenuItem.Name = "espanolToolStripMenuItem";
            this.espanolToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.espanolToolStripMenuItem, LanguageType.Spanish);

            
            this.frenchToolStripMenuItem.Name = "frenchToolStripMenuItem";
            this.frenchToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.frenchToolStripMenuItem, LanguageType.French);
            
            this.italianoToolStripMenuItem.Name = "italianoToolStripMenuItem";
            this.italianoToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.italianoToolStripMenuItem, LanguageType.Italian);

            
            this.dutchToolStripMenuItem.Name = "dutchToolStripMenuItem";
            this.dutchToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.dutchToolStripMenuItem, LanguageType.Dutch);

            
            this.polishToolStripMenuItem.Name = "polishToolStripMenuItem";
            this.polishToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.polishToolStripMenuItem, LanguageType.Polish);

            
            this.portugueseToolStripMenuItem.Name = "portugueseToolStripMenuItem";
            this.portugueseToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.portugueseToolStripMenuItem, LanguageType.Portuguese);


            this.russianToolStripMenuItem.Name = "russianToolStripMenuItem";
            this.russianToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.russianToolStripMenuItem, LanguageType.Russian);

            
            this.chineseToolStripMenuItem.Name = "chineseToolStripMenuItem";
            this.chineseToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            setItemNameAndImage(this.chineseToolStripMenuItem, LanguageType.Chinese);

            // The loop casts every drop-down item to ToolStripMenuItem. Adding a separator or any
            // other item type to DropDownItems would make this cast throw.
            foreach (ToolStripMenuItem item in this.DropDownItems)
            {
                item.Click += new EventHandler(LanguageItem_Click);
            }
        }

        private void Initialise()
        {
            this.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.ImageTransparentColor = System.Drawing.Color.Magenta;
            Language = LanguageType.English;
            this.Name = "languageToolStripDropDownButton";
            this.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Visible = true;
        }

        /// <summary>
        /// Reading returns the stored value. Writing stores it, shows that language's flag and name
        /// on the button and then notifies subscribers, in that order, so handlers see the button
        /// already updated.
        /// </summary>
        public LanguageType Language
        {
            get
            {
                return languageType;
            }
            set
            {
                languageType = value;
                // The button is passed as the item, so it also gets its Tag, image, text and font
                // set just like a menu entry.
                setItemNameAndImage(this, value);
                RaiseOnLanguageChanged();
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached; otherwise handlers receive this button as
        /// sender and an empty EventArgs.
        /// </summary>
        public void RaiseOnLanguageChanged()
        {
            if (OnLanguageChanged != null)
            {
                OnLanguageChanged(this, new EventArgs());
            }
        }

        void LanguageItem_Click(object sender, EventArgs e)
        {
            // Only menu items built in the constructor have this handler attached, so sender is
            // always one of them.
            ToolStripMenuItem menu = (ToolStripMenuItem)sender;

            // The Tag holds a boxed LanguageType set by setItemNameAndImage. For example, clicking
            // the Deutsch item unboxes German, the button then reads "Deutsch" with the German
            // flag, and OnLanguageChanged fires.
            Language = (LanguageType)menu.Tag;
        }

        /// <summary>
        /// Sets Tag first, then picks the flag resource and the native-language text by switch. A
        /// value with no case keeps its previous image and text but still gets the new Tag and
        /// font.
        /// </summary>
        void setItemNameAndImage(ToolStripDropDownItem menuItem, LanguageType lang)
        {
            menuItem.Tag = lang;
            switch (lang)
            {
                case LanguageType.English:
                    menuItem.Image = Properties.Resources.English_UK;
                    menuItem.Text = "English";
                    break;
                case LanguageType.French:
                    menuItem.Image = Properties.Resources.France;
                    menuItem.Text = "Francais";
                    break;
                case LanguageType.Dutch:
                    menuItem.Image = Properties.Resources.Netherlands;
                    menuItem.Text = "Nederlands";
                    break;
                case LanguageType.German:
                    menuItem.Image = Properties.Resources.Germany;
                    menuItem.Text = "Deutsch";
                    break;
                case LanguageType.Spanish:
                    menuItem.Image = Properties.Resources.Spain;
                    menuItem.Text = "Español";
                    break;
                case LanguageType.Italian:
                    menuItem.Image = Properties.Resources.Italy;
                    menuItem.Text = "Italiano ";
                    break;
                case LanguageType.Polish:
                    menuItem.Image = Properties.Resources.Poland;
                    menuItem.Text = "Polszczyzna ";
                    break;
                case LanguageType.Portuguese:

                    menuItem.Image = Properties.Resources.Portugal;
                    menuItem.Text = "Português";
                    break;
                case LanguageType.Chinese:

                    menuItem.Image = Properties.Resources.China;
                    menuItem.Text = "中文";
                    break;
                case LanguageType.Russian:

                    menuItem.Image = Properties.Resources.Russian_Federation;
                    menuItem.Text = "Русский";
                    break;

            }
            // Runs after the switch for every language, so each call gives the item a new Tahoma
            // 8-point Font.
            menuItem.Font = new System.Drawing.Font("Tahoma", 8F);
        }
    }
}

/*
 * Dialog that lists user names as check boxes, where list position i always stands for the tuple
 * at index i of the users given to the constructor. SetSelectedUsers turns ids into checks and
 * GetSelectedUsers turns checked positions back into ids, both through that shared index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Language;

namespace PELDEBEX.Library.FormLibrary
{
    /// <summary>Lets the user check users from a list.</summary>
    public class FrmChooseUser : Form
    {
        private readonly IList<Tuple<string, Guid>> m_users;
        private readonly CheckedListBox m_list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };

        public FrmChooseUser(IList<Tuple<string, Guid>> users)
        {
            m_users = users;
            Text = LanguageService.GetString("CHOOSE_USERS");
            StartPosition = FormStartPosition.CenterParent;
            // Only the names are added, in the users' order, so positions stay aligned with
            // m_users.
            m_list.Items.AddRange(users.Select(x => (object)x.Item1).ToArray());
            var ok = new Button { Text = LanguageService.GetString("OK"), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = LanguageService.GetString("CANCEL"), DialogResult = DialogResult.Cancel, Left = ok.Right + 8 };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = ok.Height + 8 };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            Controls.Add(m_list);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public void SetSelectedUsers(IList<Guid> userIds)
        {
            // Every item is set, so users missing from userIds end up unchecked.
            for (int i = 0; i < m_users.Count; i++)
                m_list.SetItemChecked(i, userIds.Contains(m_users[i].Item2));
        }

        public List<Guid> GetSelectedUsers()
        {
            // For example, checks on items 0 and 2 return the ids of users 0 and 2.
            return m_list.CheckedIndices.Cast<int>().Select(i => m_users[i].Item2).ToList();
        }
    }
}

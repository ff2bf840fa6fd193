/*
 * Dialog for adding or editing a user: it fills the form and the group choices, then on OK either
 * updates the stored admin entry in place or adds a new entry to the shared user list.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DeviceManager.View
{
    public partial class UserAddWin : Window
    {
       
        public UserAddWin()
        {
            InitializeComponent();
            this.Title = "ADD";
            tb_userid.IsReadOnly = false;

            cb_userGroup.IsReadOnly = false;
            List<string> userGroupList = new List<string>();
            userGroupList.Add("ADMIN");
            userGroupList.Add("MANAGER");
            userGroupList.Add("USER");
            cb_userGroup.ItemsSource = userGroupList;


        }

        public UserAddWin(LIST_USERINFO editUserInfo)
        {
            InitializeComponent();
            this.Title = "EDIT";
            tb_userid.Text = editUserInfo.UserId;
            List<string> userGroupList = new List<string>();
            userGroupList.Add("ADMIN");
            userGroupList.Add("MANAGER");
            userGroupList.Add("USER");
            cb_userGroup.ItemsSource = userGroupList;
            cb_userGroup.SelectedItem = editUserInfo.UserGroup;
            tb_useremail.Text = editUserInfo.UserEmail;
            // Compared case-sensitively, so only the exact id ADMIN locks the id and group fields.
            if (tb_userid.Text == "ADMIN") { tb_userid.IsEnabled = false; cb_userGroup.IsEnabled = false; }
            else { tb_userid.IsEnabled = true; cb_userGroup.IsEnabled = true; }
        }


        /// <summary>
        /// Closes without setting DialogResult, so a ShowDialog caller gets false.
        /// </summary>
        private void Cancle_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Set first so a caller using ShowDialog receives true.
            this.DialogResult = true;
            // Looks up by id ignoring case, so "Admin" would also find an entry, though the branch
            // below accepts only "admin" or "ADMIN".
            LIST_USERINFO userInfo = LIST_USERINFO.GetInstance().Find(x=> x.UserId.Equals(tb_userid.Text, StringComparison.OrdinalIgnoreCase));
            if ((tb_userid.Text == "admin" || tb_userid.Text == "ADMIN") && userInfo != null)
            {
                //수정의경우
                userInfo.UserPasswd = pb_userpasswd.Password;
                userInfo.UserEmail = tb_useremail.Text;
               
            }
            else
            {
                //추가의 경우
                LIST_USERINFO usertmp = new LIST_USERINFO();
                usertmp.UserId = tb_userid.Text;
                usertmp.UserGroup = cb_userGroup.Text;
                // UserStatus records the window title, ADD or EDIT, as set by whichever
                // constructor was used.
                usertmp.UserStatus = Title;
                usertmp.UserPasswd = pb_userpasswd.Password;
                usertmp.UserEmail = tb_useremail.Text;
                // Entries added here are marked with a visible delete button.
                usertmp.UserDelButVisible = "Visible";
                LIST_USERINFO.GetInstance().Add(usertmp);
            }
            this.Close();
        }
    }
}

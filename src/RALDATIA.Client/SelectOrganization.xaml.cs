/*
 * A WPF dialog that returns an organization, either picked from a list or built from a
 * configuration URL the user types when the list is empty. The caller calls Init before showing it
 * and reads Organization once DialogResult is true. The OK button is enabled by list selection in
 * list mode and by URL validation in URL mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RALDATIA.Shared.Domain;

namespace RALDATIA.Client
{
    /// <summary>
    /// Interaction logic for SelectOrganization.xaml
    /// </summary>
    public partial class SelectOrganization : Window
    {
        /// <summary>
        /// Starts as an empty instance, so reading it after Cancel still gives a non-null object.
        /// </summary>
        public Organization Organization { get; set; } = new Organization();


        public SelectOrganization()
        {
            InitializeComponent();
        }

        public void Init(IList<Organization> organizations)
        {
            // LINQ Any throws on a null list. With an empty list the dialog switches to URL entry,
            // and Ok_Click detects that mode from the collapsed list.
            if (organizations.Any())
            {
                lstOrg.ItemsSource = organizations;
            }
            else
            {
                // The industry standard has not been used upon distribution of Garlevik for Desktop for a customer —> ask for org url
                lstOrg.Visibility = Visibility.Collapsed;
                txtUrl.Visibility = Visibility.Visible;
                lblOrg.Visibility = Visibility.Visible;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (lstOrg.SelectedItem != null)
            {
                // If the selected item is not an Organization, the cast yields null and an empty
                // Organization is returned instead.
                Organization = lstOrg.SelectedItem as Organization ?? new Organization();
                DialogResult = true;

                // Close the dialog
                Close();
            }
            else if (lstOrg.Visibility == Visibility.Collapsed)
            {
                // The text is used as typed. It is checked only in txtUrl_TextChanged, which
                // enables OK.
                Organization = new Organization { TrayConfigUrl = txtUrl.Text };
                DialogResult = true;

                // Close the dialog
                Close();
            }
        }

        private void lstOrg_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OK.IsEnabled = lstOrg.SelectedItem != null;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            // Close the dialog
            Close();
        }

        private void txtUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text must be non-empty, start with "http" and parse as an absolute URI. The bare
            // word "http" passes the prefix test but fails the absolute-URI parse.
            OK.IsEnabled = !string.IsNullOrEmpty(txtUrl.Text)
                           && txtUrl.Text.StartsWith("http")
                           && Uri.TryCreate(txtUrl.Text, UriKind.Absolute, out _);
        }
    }
}

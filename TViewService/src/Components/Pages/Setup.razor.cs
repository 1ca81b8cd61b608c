/*
 * Runs the first-run page at /setup. OnInitialized asks the user database whether a user already
 * exists and stores the answer in setupDone; BuildRenderTree then shows either a completion notice
 * or the administrator form. A valid submit goes to HandleSetup, which checks each field in turn
 * and passes an entry that passes every check to SetupBootstrap.TryCreateFirstAdmin. That call
 * re-checks for users under a process-wide lock, so only one submit creates the account; the page
 * then goes to the sign-in page or switches to the notice.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TViewService.Services;

namespace TViewService.Components.Pages
{
    /// <summary>
    /// First-run setup: MainLayout sends here while no user exists. Creates the first Admin
    /// (through SetupBootstrap, so only once) and then goes to the sign-in page.
    /// </summary>
    [Layout(typeof(global::TViewService.Components.Layout.MinimalLayout))]
    [Route("/setup")]
    public class Setup : ComponentBase
    {
        /// <summary>
        /// Appended to the logo URL as ?v=, so the URL changes whenever StaticAssets.Version
        /// changes.
        /// </summary>
        private static string AssetVersion => StaticAssets.Version;

        /// <summary>
        /// Bound to the EditForm; each input writes straight into this object through its set
        /// delegate, so HandleSetup reads the typed values from here.
        /// </summary>
        private SetupModel model = new();
        /// <summary>
        /// Null or empty hides the error box; HandleSetup sets it, and it appears on the next
        /// render.
        /// </summary>
        private string? errorMessage;
        // True once a user exists: the page then only says so and links to the sign-in page.
        private bool setupDone;

        [Inject]
        private NavigationManager Nav { get; set; } = default!;

        protected override void OnInitialized()
        {
            // Checked once per page instance; a user created elsewhere after this is seen only
            // when TryCreateFirstAdmin returns false.
            setupDone = !TViewUserDatabase.Instance.NeedsInitialSetup();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TView — Setup")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-card");

            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", "images/brand/tview-lockup-on-light.svg?v=" + AssetVersion);
            builder.AddAttribute(8, "alt", "TView Server");
            builder.AddAttribute(9, "class", "login-logo");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n    ");
            builder.AddMarkupContent(11, "<h2>First-run setup</h2>");

            if (setupDone)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "status-success");
                builder.AddContent(14, "Setup is complete: the administrator account exists. ");
                builder.AddMarkupContent(15, "<a href=\"/login\">Sign in</a>");
                builder.CloseElement();
                // Closes the login-card div opened above, because the return skips the final
                // CloseElement.
                builder.CloseElement();
                return;
            }

            builder.AddMarkupContent(16, "<p>Create the administrator account.</p>");
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "login-error");
                builder.AddContent(19, errorMessage);
                builder.CloseElement();
            }

            builder.OpenComponent<EditForm>(20);
            builder.AddComponentParameter(21, "Model", model);
            // OnValidSubmit fires only after the form's own validation passes; HandleSetup then
            // applies the checks that decide what is created.
            builder.AddComponentParameter(22, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleSetup));
            builder.AddComponentParameter(23, "FormName", "setup");
            // The EditContext argument is unused; every input binds to model directly.
            builder.AddAttribute(24, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.AddContent(25, Input("userId", "User ID", "text", () => model.UserId, v => model.UserId = v));
                form.AddContent(26, Input("name", "Name", "text", () => model.Name, v => model.Name = v));
                form.AddContent(27, Input("email", "E-mail (optional)", "email", () => model.Email, v => model.Email = v));
                // The label and HandleSetup's error message both read MinPasswordLength, so they
                // show the same number.
                form.AddContent(28, Input("password", $"Password (at least {SignInSecurity.MinPasswordLength} characters)", "password",
                    () => model.Password, v => model.Password = v));
                form.AddContent(29, Input("confirmPassword", "Confirm password", "password",
                    () => model.ConfirmPassword, v => model.ConfirmPassword = v));

                form.OpenElement(30, "button");
                form.AddAttribute(31, "type", "submit");
                form.AddAttribute(32, "class", "btn-primary");
                form.AddContent(33, "Create Administrator");
                form.CloseElement();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // One labelled text box.
        private RenderFragment Input(string id, string label, string type, Expression<Func<string>> value, Action<string> set) => form =>
        {
            form.OpenElement(0, "div");
            form.AddAttribute(1, "class", "form-group");
            form.OpenElement(2, "label");
            form.AddAttribute(3, "for", id);
            form.AddContent(4, label);
            form.CloseElement();
            form.OpenComponent<InputText>(5);
            form.AddComponentParameter(6, "id", id);
            form.AddComponentParameter(7, "type", type);
            form.AddComponentParameter(8, "class", "form-input");
            // Compiling the expression on each render reads the current model value;
            // ValueExpression lets the form name this field in validation.
            form.AddComponentParameter(9, "Value", value.Compile()());
            form.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
            form.AddComponentParameter(11, "ValueExpression", value);
            form.CloseComponent();
            form.CloseElement();
        };

        /// <summary>
        /// Stops at the first rule that fails, so only one message shows at a time. Example: a user
        /// ID of three spaces trims to "", giving "Enter a user ID."; an empty e-mail skips the
        /// address check; a mismatched confirmation is reported only once the password meets the
        /// length rule.
        /// </summary>
        private void HandleSetup()
        {
            var userId = (model.UserId ?? "").Trim();
            var email = (model.Email ?? "").Trim();

            if (userId.Length == 0)
                errorMessage = "Enter a user ID.";
            else if (email.Length > 0 && !TViewEmailService.IsValidEmail(email))
                errorMessage = $"\"{email}\" is not a valid email address.";
            else if (!SignInSecurity.MeetsPasswordRule(model.Password))
                errorMessage = $"The password must have at least {SignInSecurity.MinPasswordLength} characters.";
            else if (model.Password != model.ConfirmPassword)
                errorMessage = "The passwords do not match.";
            else
            {
                errorMessage = null;
                // A blank e-mail is stored as null rather than ""; Name is trimmed but may stay
                // "".
                var admin = new TViewUserEntry { UserId = userId, Name = model.Name?.Trim(), Email = email.Length > 0 ? email : null };
                // False when a user already exists at the time of the locked re-check, or when
                // AddUser returns false.
                if (SetupBootstrap.TryCreateFirstAdmin(admin, model.Password))
                {
                    AuditLog.Instance.Record(userId, AuditLog.Action.UserCreated, userId, "First administrator (first-run setup)");
                    // The audit entry names the new user both as the one acting and as the account
                    // created; forceLoad false moves to the sign-in page within the current
                    // circuit.
                    Nav.NavigateTo("/login", forceLoad: false);
                }
                else
                {
                    // Someone else finished the setup first.
                    setupDone = true;
                }
            }
        }

        private class SetupModel
        {
            /// <summary>
            /// Every field starts as "", so the inputs render empty.
            /// </summary>
            public string UserId { get; set; } = "";
            public string Name { get; set; } = "";
            public string Email { get; set; } = "";
            public string Password { get; set; } = "";
            public string ConfirmPassword { get; set; } = "";
        }
    }

    /// <summary>
    /// The first-run bootstrap behind /setup: creates the first Admin only while no user exists.
    /// The lock and the re-check inside it refuse a second call, so two submits at once cannot
    /// create two administrators.
    /// </summary>
    public static class SetupBootstrap
    {
        /// <summary>
        /// Static, so a single lock covers every circuit in the process.
        /// </summary>
        private static readonly object _lock = new();

        public static bool TryCreateFirstAdmin(TViewUserEntry admin, string password)
        {
            lock (_lock)
            {
                var userDb = TViewUserDatabase.Instance;
                if (!userDb.NeedsInitialSetup())
                    return false;
                // Sets the role on the caller's own entry, whatever role it held before.
                admin.Role = "Admin";
                return userDb.AddUser(admin, password);
            }
        }
    }
}

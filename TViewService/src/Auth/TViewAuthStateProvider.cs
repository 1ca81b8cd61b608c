using Microsoft.AspNetCore.Components.Server;

namespace TViewService.Auth
{
    /// <summary>
    /// The circuit's authentication state: the cookie principal the host hands over (through
    /// ServerAuthenticationStateProvider), plus the signed-in user's stored id and units. Registered
    /// in AuthServiceExtensions as the scoped AuthenticationStateProvider; pages cast to it.
    /// </summary>
    internal class TViewAuthStateProvider : ServerAuthenticationStateProvider
    {
        // Defaults an anonymous viewer gets: those of a new user.
        private static readonly TViewUserEntry Defaults = new TViewUserEntry();

        // Set by SetUnits, so a change made on the Preferences page applies to this circuit at once.
        private TempUnit? _tempUnit;
        private PressureUnit? _pressureUnit;

        /// <summary>The signed-in user's stored entry; null for an anonymous viewer.</summary>
        private async Task<TViewUserEntry?> GetUserAsync()
        {
            var user = (await GetAuthenticationStateAsync()).User;
            return user.Identity?.IsAuthenticated == true
                ? TViewUserDatabase.Instance.GetUserByUserId(user.Identity.Name)
                : null;
        }

        /// <summary>The signed-in user's UniqueID; "" for an anonymous viewer.</summary>
        public async Task<string> GetUniqueIdAsync() => (await GetUserAsync())?.UniqueID ?? "";

        public async Task<TempUnit> GetTempUnitAsync() => _tempUnit ?? (await GetUserAsync())?.TempUnit ?? Defaults.TempUnit;

        public async Task<PressureUnit> GetPressureUnitAsync() => _pressureUnit ?? (await GetUserAsync())?.PressureUnit ?? Defaults.PressureUnit;

        public void SetUnits(TempUnit tempUnit, PressureUnit pressureUnit)
        {
            _tempUnit = tempUnit;
            _pressureUnit = pressureUnit;
        }
    }
}

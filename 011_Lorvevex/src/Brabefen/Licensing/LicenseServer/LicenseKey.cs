using System;

namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// A licence key as written: five groups of letters and digits joined by dashes, the first group
    /// being the number of the product (<see cref="ProductCode"/>) the key was issued for. Only the
    /// form is checked here; whether the key is licensed is the licence service's answer.
    /// </summary>
    public class LicenseKey
    {
        private const int GROUP_COUNT = 5;

        private readonly bool _isValid;
        private readonly ProductCode _product;

        public LicenseKey(string key)
        {
            string[] groups = (key ?? String.Empty).Trim().Split('-');
            int productNumber;
            this._isValid = groups.Length == GROUP_COUNT
                && Array.TrueForAll(groups, IsGroup)
                && int.TryParse(groups[0], out productNumber)
                && Enum.IsDefined(typeof(ProductCode), productNumber);
            if (this._isValid)
            {
                this._product = (ProductCode)int.Parse(groups[0]);
            }
        }

        /// <summary>
        /// True when the key has the form of a licence key for a known product.
        /// </summary>
        public bool IsValid
        {
            get { return this._isValid; }
        }

        /// <summary>
        /// The product the key was issued for; meaningful only when <see cref="IsValid"/>.
        /// </summary>
        public ProductCode Product
        {
            get { return this._product; }
        }

        /// <summary>
        /// True when the key is valid and was issued for the given product.
        /// </summary>
        public bool Validate(Product product)
        {
            if (!this._isValid)
            {
                return false;
            }
            switch (product)
            {
                case LicenseServer.Product.SharePointReplicatorEnterprise:
                    return this._product == ProductCode.SharePointReplicator;
                default:
                    return false;
            }
        }

        private static bool IsGroup(string group)
        {
            if (group.Length == 0)
            {
                return false;
            }
            foreach (char c in group)
            {
                if (!Char.IsLetterOrDigit(c))
                {
                    return false;
                }
            }
            return true;
        }
    }
}

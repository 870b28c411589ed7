/*
 * Describes one licensed feature by type, name and version, and checks it out or in through the
 * static FlexNet.Feature API. Instances cannot change after construction.
 */
using System;
using BrimerelFisher.Licensing.FlexNet;

// ReSharper disable once CheckNamespace

namespace BrimerelFisher.Licensing
{
    public sealed class ProductFeature
    {
        public FeatureType FeatureType { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public ProductFeature(FeatureType featureType, string name, string version)
        {
            FeatureType = featureType;
            Name = name;
            Version = version;
        }

        /// <summary>
        /// Any result other than Success is raised as ApiErrorException, so a failed checkout never
        /// passes silently.
        /// </summary>
        public void CheckOut(int quantity = 1)
        {
            // Name and version identify the feature; quantity defaults to one unit.
            ReturnValue ret = FlexNet.Feature.CheckOut(Name, Version, quantity);
            if (ret != ReturnValue.Success)
            {
                throw new ApiErrorException(ret);
            }
        }

        public void CheckIn()
        {
            // Check-in passes only the name, so version and quantity play no part in it.
            FlexNet.Feature.CheckIn(Name);
        }

        public override string ToString()
        {
            return string.Format("Name={0}, FeatureType={1}, Version={2}", Name, FeatureType, Version);
        }
    }
}

/*
 * Reads the company; GetAsync takes no arguments and returns one Company.
 */
using Shared.Common.Entities;

namespace Shared.Common.Interfaces;

public interface ICompanyService
{
    Task<Company> GetAsync();
}

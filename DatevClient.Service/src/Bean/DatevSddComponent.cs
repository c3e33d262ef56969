/*
 * Keeps an in-memory list of SDD contacts for phone number lookups. Each SDD call loads the
 * DatevClient.DatevSdd assembly by reflection and invokes a method on a fresh DatevSddModule
 * instance. FetchContacts replaces the list under a write lock, while lookups share a read lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using DatevClient.DatevSddModel;
using log4net;

namespace DatevClient.Service.Bean
{
    internal class DatevSddComponent
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<DatevContact> contacts = new List<DatevContact>();

        private readonly ReaderWriterLockSlim contactsLock = new ReaderWriterLockSlim();

        public bool IsDatevSddInstalled()
        {
            try
            {
                // Any failure, from loading the assembly to the Test method throwing, counts as
                // not installed.
                InvokeSddMethod("Test");
                log.Info("Successfully started DATEV SDD.");
                return true;
            }
            catch (Exception)
            {
                log.Warn("DATEV SDD is not available.");
                return false;
            }
        }

        public void FetchContacts()
        {
            contactsLock.EnterWriteLock();

            try
            {
                // Both queries pass an empty string. If either throws, the old list is kept
                // because Clear runs only after both return. A result of another type becomes
                // null, though, and AddRange then throws after Clear has run.
                var addressees = InvokeSddMethod("QueryAddressees", new object[] { "" }) as List<Addressee>;
                var institutions = InvokeSddMethod("QueryInstitutions", new object[] { "" }) as List<Institution>;

                contacts.Clear();
                contacts.AddRange(addressees);
                contacts.AddRange(institutions);

                log.Info($"Successfully fetched {addressees.Count} addressees and {institutions.Count} institutions.");
            }
            catch (Exception)
            {
                log.Warn("Fetching contacts failed.");
            }
            finally
            {
                contactsLock.ExitWriteLock();
            }
        }

        public List<DatevContact> GetContactsForPhonenumber(string phonenumber)
        {
            contactsLock.EnterReadLock();

            try
            {
                // Numbers are matched exactly after conversion to the Starface format, and a
                // number that Phonenumber rejects is matched as given. FindAll returns a new list,
                // which is empty when nothing matches.
                string formattedPhonenumber = new Phonenumber(phonenumber).ToStarfaceNumber();
                return contacts.FindAll(x => x.Phonenumbers.Contains(formattedPhonenumber));
            }
            catch (Phonenumber.IllegalPhonenumberException)
            {
                return contacts.FindAll(x => x.Phonenumbers.Contains(phonenumber));
            }
            finally
            {
                contactsLock.ExitReadLock();
            }
        }

        private object InvokeSddMethod(string methodName, object[] args = null)
        {
            var assembly = Assembly.Load("DatevClient.DatevSdd");
            var sddModule = assembly.GetType("DatevClient.DatevSdd.DatevSddModule");
            var method = sddModule.GetMethod(methodName);
            var instance = Activator.CreateInstance(sddModule);
            return method.Invoke(instance, args);
        }
    }
}

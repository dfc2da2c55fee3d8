/*
 * Builds dashboard statistics from the injected AppDbContext. SuperAdminProvider returns total
 * users, residences and complaints, plus per-month counts of users and residences created in a
 * three-month window ending now. ManagementAdminProvider finds a residence by unit number and
 * counts its complaints for each calendar month and for two resolve-window flags. Both bodies run
 * inside an awaited Task.Run.
 */
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using RMS.GrpcService.Context;
using Microsoft.EntityFrameworkCore;
using RMS.Utility.Models;
using Microsoft.AspNetCore.Authorization;

namespace RMS.GrpcService.Services
{

    public class DashboardService : RpcDashboard.RpcDashboardBase
    {

        AppDbContext DB;
        AuthConfig authConfig;
        public DashboardService(AppDbContext db, AuthConfig authConfig)
        {
            this.DB = db;
            this.authConfig = authConfig;
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public async override Task<SuperAdminResponse> SuperAdminProvider(Empty request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                #region
                ///Response Model initialization
                SuperAdminResponse response = new SuperAdminResponse
                {
                    UserPerMonth = { },
                    ResidencePerMonth = { }
                };
                ///Temporary variable
                var i = 0;
                var j = 0;
                var k = 0;
                var l = 0;
                // firstMonth is the first day of the month two months back. On day 17 of month 5,
                // AddDays(1 - 17) gives day 1 of month 5 and AddMonths(-2) gives day 1 of month 3,
                // so months 3, 4 and 5 are counted. In month 1 the window starts in month 11 of
                // the year before, and the three month numbers stay distinct.
                var firstMonth = DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(-2);
                ///the window: this calendar month and the two before it, up to now
                var now = DateTime.Now;
                // The per-month block is skipped when there are no users at all, which leaves
                // UserPerMonth empty rather than holding zeros.
                var UserCount = await DB.Users.CountAsync();
                ///Get the total Users 
                if (UserCount > 0)
                {
                    ///If the db result greater than 0 then go
                    var Users = (await DB.Users.Where(x => x.CreatedDate >= firstMonth && x.CreatedDate <= now)
                    .ToListAsync())
                    .GroupBy(x => x.CreatedDate.Month)
                    .Select(g => new { Month = g.Key, User = g })
                    .ToList();
                    ///Get the users list filter with specific range and grouped by Month

                    j = Users.FirstOrDefault(x => x.Month == firstMonth.Month)?.User.Count() ?? 0;
                    // Keys are month numbers alone, which is enough because the window covers only
                    // three distinct months. A month with no rows gives null from FirstOrDefault
                    // and becomes 0 through ?? 0.
                    k = Users.FirstOrDefault(x => x.Month == firstMonth.AddMonths(1).Month)?.User.Count() ?? 0;
                    l = Users.FirstOrDefault(x => x.Month == now.Month)?.User.Count() ?? 0;

                    var userPermonths = new List<SuperAdminResponse.Types.UserPerMonth>
                    {
                        new  SuperAdminResponse.Types.UserPerMonth{
                             // The fields take counts in window order: January holds the oldest
                             // month, February the middle one and March the current month,
                             // whichever calendar months those are.
                             January=j,
                             February=k,
                             March=l
                         }
                    };
                    response.UserPerMonth.AddRange(userPermonths);

                    ///add value to response model 

                }
                ////Same as user 
                var ResCount = await DB.Residences.CountAsync();
                if (ResCount > 0)
                {
                    // The date filter runs in the database, while grouping by month runs in memory
                    // after ToListAsync.
                    var residences = (await DB.Residences
                        .Where(x => x.CreatedDate >= firstMonth && x.CreatedDate <= now)
                            .ToListAsync())
                            .GroupBy(x => x.CreatedDate.Month)
                            .Select(g => new { Month = g.Key, Residences = g })
                            .ToList();

                    // i, j and k are reused for residence counts in the same oldest-to-current
                    // order. The user values held in j and k have already been copied into the
                    // response above.
                    i = residences.FirstOrDefault(x => x.Month == firstMonth.Month)?.Residences.Count() ?? 0;
                    j = residences.FirstOrDefault(x => x.Month == firstMonth.AddMonths(1).Month)?.Residences.Count() ?? 0;
                    k = residences.FirstOrDefault(x => x.Month == now.Month)?.Residences.Count() ?? 0;


                    var residencePermonth = new List<SuperAdminResponse.Types.ResidencePerMonth>
                         {
                              new SuperAdminResponse.Types.ResidencePerMonth{
                              ///add value to response model 
                                     January=i,
                                     February=j,
                                     March=k

                                 }
                         };
                    response.ResidencePerMonth.AddRange(residencePermonth);

                }
                // Totals are set whether or not the per-month blocks ran, so an empty table still
                // reports 0.
                response.TotalNoOfResidence = ResCount;
                ///add value to response model 
                response.TotalNoOfUser = UserCount;
                // The complaint total covers all residences, with no filter.
                response.TotalNoOfComplaint = await DB.Complaints.CountAsync();

                return response;
                #endregion
            });
        }
        [Authorize(Roles = "SuperAdministrator,Administrator,ManagementAdmin")]
        public async override Task<ManagementAdminResponse> ManagementAdminProvider(DResidenceLookupModel request, ServerCallContext context)
        {
            return await Task.Run(async () =>
            {
                ManagementAdminResponse response = new ManagementAdminResponse { };
                // An unknown UnitNumber returns the empty response, with no month entry and zero
                // resolve counts.
                var residence = await DB.Set<Residence>().FirstOrDefaultAsync(x => x.UnitNumber == request.UnitNumber);
                if (residence != null)
                {
                    var complaintPermonths = new List<ManagementAdminResponse.Types.ComplaintPerMonth>
                    {
                        new  ManagementAdminResponse.Types.ComplaintPerMonth{
                           // Runs twelve separate count queries, one per month, each matching only
                           // SubmittedDate.Month, so complaints from every year fall into the same
                           // month field. The scope is the DBIdentifier of the complaint's
                           // Residence navigation.
                           January=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==1 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           February=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==2 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           March=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==3 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           April=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==4 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           May=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==5 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           June=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==6 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           July=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==7 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           August=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==8 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           September=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==9 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           October=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==10 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           November=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==11 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                           December=  await DB.Complaints.Where(x=>x.SubmittedDate.Month==12 && x.Residence.DBIdentifier==residence.DBIdentifier).CountAsync(),
                         }
                    };
                    response.ComplaintPerMonths.AddRange(complaintPermonths);
                    // The resolve counts filter on the complaint's own DBIdentifier and on the
                    // ResoveCountNotOver60 and ResoveCountOver60 flags, which this method reads
                    // but never sets.
                    response.ResolveCountNotOver60 = await DB.Complaints.Where(x => x.DBIdentifier == residence.DBIdentifier && x.ResoveCountNotOver60 == true).CountAsync();
                    response.ResolveCountOver60 = await DB.Complaints.Where(x => x.DBIdentifier == residence.DBIdentifier && x.ResoveCountOver60 == true).CountAsync();
                }

                return response;
            });
        }
    }
}

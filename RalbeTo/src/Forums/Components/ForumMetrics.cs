/*
 * Collects forum-wide statistics in one batched SQL round trip and works out per-day averages from
 * them. GetMetrics, the only way to get an instance, runs eight SELECTs in a read-uncommitted
 * transaction. It reads each result set in order into the private fields. It then divides the
 * counts by the days since the earliest of the configured install date and the first category and
 * forum creation times. Callers read the results through get-only accessors.
 */
using System;
using System.Data.SqlClient;

namespace RalbeTo.Forums.Components
{
    public class ForumMetrics
    {
        int _postCount = 0;
        int _topicCount = 0;
        int _activeuserCount = 0;
        /// <summary>
        /// Effective start of the forum; stays MinValue until GetMetrics stores the earliest date
        /// it found.
        /// </summary>
        DateTime _dateStarted = DateTime.MinValue;
        long _dbSize = 0;
        float _postsPerDay = 0;
        float _topicsPerDay = 0;
        float _activeUsersPerDay = 0;
        long _avatarSize = 0;
        long _attachmentSize = 0;

        /// <summary>
        /// Being private, this constructor means instances come only from GetMetrics.
        /// </summary>
        private ForumMetrics() { }

        public static ForumMetrics GetMetrics()
        {
            ForumMetrics result = new ForumMetrics();
            // Starting value for the start date, which the category and forum minimums below can
            // only move earlier.
            DateTime dateStarted = Settings.Current.InstallDate;
            using (SqlConnection cn = new SqlConnection(Settings.Current.DBConnection))
            {
                cn.Open();
                // ReadUncommitted lets these reads skip other writers' locks, so the counts may
                // include changes that are not yet committed.
                using (SqlTransaction tx = cn.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        using (SqlCommand cmd = cn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // The reader below walks the result sets strictly in this order, so
                            // adding or reordering a SELECT needs the same change there. The
                            // sysfiles size is in 8 KB pages, so 1000 pages gives 1000 * 8 * 1024
                            // = 8,192,000 bytes.
                            cmd.CommandText = @"SELECT ISNULL(count(*),0) AS postCount from <Message> where TopicID is not null;
                                SELECT ISNULL(count(*),0) AS topicCount from <Topic>;
                                SELECT ISNULL(count(*),0) AS activeUserCount from <User> where accountStatus = 1;
                                SELECT ISNULL(SUM(<Image>.filesize), 0) AS avatarSize FROM <Avatar> INNER JOIN <Image> ON <Avatar>.imageID = <Image>.id;
                                SELECT ISNULL(SUM(<Attachment>.filesize), 0) AS attachmentSize FROM <Attachment>;
                                SELECT ISNULL(((SUM(size) * 8.0) * 1024.0),0) as dbsize FROM sysfiles;
                                select min(created) as categoryFirstCreated from <Category>;
                                select min(created) as forumFirstCreated from <Forum>;"; 
                                // Each angle-bracket placeholder must be swapped for the name from
                                // FormatTableName before ExecuteReader runs, or SQL Server gets
                                // invalid table names.
                                cmd.CommandText = cmd.CommandText.Replace("<Message>", Settings.Current.FormatTableName("Message"));
                                cmd.CommandText = cmd.CommandText.Replace("<Topic>", Settings.Current.FormatTableName("Topic"));
                                // The <User> placeholder maps to the "sdUser" table, not "User".
                                cmd.CommandText = cmd.CommandText.Replace("<User>", Settings.Current.FormatTableName("sdUser"));
                                cmd.CommandText = cmd.CommandText.Replace("<Avatar>", Settings.Current.FormatTableName("Avatar"));
                                cmd.CommandText = cmd.CommandText.Replace("<Image>", Settings.Current.FormatTableName("Image"));
                                cmd.CommandText = cmd.CommandText.Replace("<Attachment>", Settings.Current.FormatTableName("Attachment"));
                                cmd.CommandText = cmd.CommandText.Replace("<Category>", Settings.Current.FormatTableName("Category"));
                                cmd.CommandText = cmd.CommandText.Replace("<Forum>", Settings.Current.FormatTableName("Forum"));
                            using (SqlDataReader rdr = cmd.ExecuteReader())
                            {
                                // Each aggregate SELECT returns exactly one row, so Read is not
                                // checked; each NextResult moves on to the next statement's
                                // result.
                                rdr.Read();
                                // ISNULL keeps the counts and sums at 0 on empty tables, so these
                                // conversions never see DBNull.
                                result._postCount = Convert.ToInt32(rdr["postCount"]);
                                rdr.NextResult();
                                rdr.Read();
                                result._topicCount = Convert.ToInt32(rdr["topicCount"]);
                                rdr.NextResult();
                                rdr.Read();
                                result._activeuserCount = Convert.ToInt32(rdr["activeUserCount"]);
                                rdr.NextResult();
                                rdr.Read();
                                // The byte totals use Int64 because sums of file sizes can go past
                                // the Int32 range.
                                result._avatarSize = Convert.ToInt64(rdr["avatarSize"]);
                                rdr.NextResult();
                                rdr.Read();
                                result._attachmentSize = Convert.ToInt64(rdr["attachmentSize"]);
                                rdr.NextResult();
                                rdr.Read();
                                result._dbSize = Convert.ToInt64(rdr["dbsize"]);
                                rdr.NextResult();
                                rdr.Read();
                                // MIN over an empty table yields one row holding NULL, which is
                                // skipped here so the install date stands.
                                if (!rdr.IsDBNull(0))
                                {
                                    DateTime cmp = rdr.GetDateTime(0);
                                    // Only an earlier date replaces the current start, so the
                                    // result is the earliest of the three dates.
                                    if (dateStarted > cmp)
                                        dateStarted = cmp;
                                }
                                rdr.NextResult();
                                rdr.Read();
                                if (!rdr.IsDBNull(0))
                                {
                                    DateTime cmp = rdr.GetDateTime(0);
                                    if (dateStarted > cmp)
                                        dateStarted = cmp;
                                }
                            }
                        }
                        // The batch only reads, so committing just ends the transaction.
                        tx.Commit();
                    }
                    catch
                    {
                        // Rolls back on any failure, and the bare throw rethrows the original
                        // exception with its stack trace.
                        tx.Rollback();
                        throw;
                    }
                }
                
            }
            {
                // Days counts whole days and drops the rest, so 36 hours gives 1 and anything
                // under 24 hours gives 0.
                float days = (float)(DateTime.UtcNow - dateStarted).Days;
                // A zero or negative day count, from a start under a day ago or in the future,
                // would make the division meaningless. Such cases fall to the else branch. For
                // example, 300 posts over 10 days gives 30.0.
                if (days > 0)
                {
                    result._postsPerDay = ((float)result._postCount) / days;
                    result._topicsPerDay = ((float)result._topicCount) / days;
                    result._activeUsersPerDay = ((float)result._activeuserCount) / days;
                }
                else
                {
                    // With no whole day elapsed, each total itself is used as the daily rate.
                    result._postsPerDay = (float)result._postCount;
                    result._topicsPerDay = (float)result._topicCount;
                    result._activeUsersPerDay = (float)result._activeuserCount;
                }
                // Stores the effective start date used above, not the raw install setting.
                result._dateStarted = dateStarted;
                return result;
            }
        }

        #region Accessors
        public int PostCount
        {
            get { return _postCount; }
        }
        public float PostsPerDay
        {
            get { return _postsPerDay; }
        }
        public int TopicCount
        {
            get { return _topicCount; }
        }
        public float TopicsPerDay
        {
            get { return _topicsPerDay; }
        }
        public int ActiveUserCount
        {
            get { return _activeuserCount; }
        }
        public float ActiveUsersPerDay
        {
            get { return _activeUsersPerDay; }
        }
        /// <summary>
        /// Database file size in bytes, from the page-based sum in the query.
        /// </summary>
        public long DBSize
        {
            get { return _dbSize; }
        }
        public long AvatarSize
        {
            get { return _avatarSize; }
        }
        public long AttachmentSize
        {
            get { return _attachmentSize; }
        }
        public DateTime DateStarted
        {
            get { return _dateStarted; }
        }
        #endregion
    }
}

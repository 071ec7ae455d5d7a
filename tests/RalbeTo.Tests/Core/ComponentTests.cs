/*
 * Exercises core components against a SQL Server database shared through the Database collection:
 * daylight-saving rules per zone, the paged exception log, image and avatar storage, and the email
 * queue. Each database test first calls CoreDatabase.Open with the fixture, and calls Seed as well
 * where it needs seeded users such as the guest. The assertions read rows straight back through
 * the components' own load methods.
 */
namespace RalbeTo.Tests.Core
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Reflection;
	using RalbeTo.Components;
	using RalbeTo.Core;
	using Image = RalbeTo.Components.Image;
	using Xunit;

	[Collection("Database")]
	public class ComponentTests
	{
		readonly SqlServerFixture fixture;

		public ComponentTests(SqlServerFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void A_zone_follows_its_own_daylight_saving_rules_not_the_servers()
		{
			// London's summer time and Sydney's together cover the whole year; Arizona has none
			Assert.True(TimeZones.IsDaylightSavings(0) || TimeZones.IsDaylightSavings(47));
			Assert.False(TimeZones.IsDaylightSavings(7));
		}

		[Fact]
		public void Recorded_exceptions_are_read_back_a_page_at_a_time()
		{
			// The totals below count every recorded exception, so they hold only if Open leaves
			// the log empty.
			CoreDatabase.Open(fixture);

			for (int i = 0; i < 3; i++)
				ExceptionTracker.RecordException(new InvalidOperationException("failure " + i));

			int total;
			// Page index 0 with size 2 returns the first two rows, and the out parameter gives the
			// overall total; page 1 holds the one row left over (3 = 2 + 1).
			ExceptionTracker.ReadOnlyExceptionCollection first = ExceptionTracker.GetPagedList(0, 2, out total);
			Assert.Equal(3, total);
			Assert.Equal(2, first.Count);
			ExceptionTracker.ReadOnlyExceptionCollection second = ExceptionTracker.GetPagedList(1, 2, out total);
			Assert.Single(second);

			// Messages are compared as a set because the order across pages is not asserted, and
			// each full message is fetched by ID since the list rows are only checked for their
			// exception type.
			HashSet<string> messages = new HashSet<string>();
			foreach (ExceptionTracker.ReadOnlyException row in new[] { first[0], first[1], second[0] })
			{
				Assert.Equal(typeof(InvalidOperationException).FullName, row.ExceptionType);
				messages.Add(ExceptionTracker.Load(row.ID).ExceptionMessage);
			}
			Assert.Equal(new HashSet<string> { "failure 0", "failure 1", "failure 2" }, messages);
		}

		[Fact]
		public void An_image_and_an_avatar_are_stored_and_read_back()
		{
			CoreDatabase.Open(fixture);
			CoreDatabase.Seed();

			byte[] png;
			// A 2x2 bitmap with one red pixel gives a small, real PNG that must come back byte for
			// byte.
			using (Bitmap bitmap = new Bitmap(2, 2))
			using (MemoryStream stream = new MemoryStream())
			{
				bitmap.SetPixel(1, 1, Color.Red);
				bitmap.Save(stream, ImageFormat.Png);
				png = stream.ToArray();
			}

			Image image = Image.NewImage();
			image.Filename = "Face.PNG";
			image.ContentType = "image/png";
			image.SavedImage = png;
			image.FileSize = png.Length;
			image.Save();

			// With no request, the saved image is owned by the guest user and its IP is recorded
			// as unknown; the filename is read back lowercased, with its extension split out.
			Image read = Image.LoadImage(image.ID);
			Assert.Equal(png, read.SavedImage);
			Assert.Equal("face.png", read.Filename);
			Assert.Equal(".png", read.Extension);
			Assert.Equal(RalbeTo.Security.User.GetGuestUser().ID, read.UserID);
			Assert.Equal("unknown", read.IP);

			Avatar avatar = Avatar.NewAvatar();
			avatar.Image = read;
			avatar.Save();
			Assert.Equal(image.ID, Avatar.LoadAvatar(avatar.ID).ImageID);
			Assert.Equal(png, Image.LoadFromAvatarID(avatar.ID).SavedImage);

			// Deleting the avatar with true removes its image as well, so both loads then throw
			// DataNotFoundException.
			Avatar.Delete(avatar.ID, true);
			Assert.Throws<DataNotFoundException>(() => Image.LoadImage(image.ID));
			Assert.Throws<DataNotFoundException>(() => Avatar.LoadAvatar(avatar.ID));
		}

		[Fact]
		public void A_queued_email_is_read_back()
		{
			CoreDatabase.Open(fixture);

			Email email = Email.NewEmail();
			email.From = "forum@example.com";
			email.To = new[] { "one@example.com", "two@example.com" };
			email.Subject = "Welcome";
			email.Body = "Hello";
			email.Save();

			// The queue reads its rows back through the protected Load (the pump loads them itself).
			Email read = Email.NewEmail();
			// Criteria is a non-public nested type built from the email ID; the reflection call
			// passes it to the non-public instance Load, which fills the fresh Email.
			Type criteria = typeof(Email).GetNestedType("Criteria", BindingFlags.NonPublic);
			typeof(Email).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(read, new[] { Activator.CreateInstance(criteria, email.ID) });

			Assert.Equal(email.ID, read.ID);
			Assert.Equal("forum@example.com", read.From);
			Assert.Equal(new[] { "one@example.com", "two@example.com" }, read.To);
			Assert.Equal("Welcome", read.Subject);
			Assert.Equal("Hello", read.Body);
			// A freshly queued email has no send attempts yet.
			Assert.Equal(0, read.AttemptsToSend);
		}
	}
}

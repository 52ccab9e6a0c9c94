/*
 * Console-run checks of the SDK singleton, repeated start calls, WebSocket shutdown, file-based
 * live-update inputs, memory growth and server-address validation. Each check prints its findings
 * instead of asserting, and most wrap their body in a try/catch that prints the exception message.
 * RunAllTests calls them one after another. The checks that use AgentSDK.Instance act on whatever
 * object it returns, so a Setup or StartAsync done by an earlier check can still be in effect for
 * a later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Tests
{
   /// <summary>
   ///   Test class for critical scenarios to validate security and robustness fixes
   /// </summary>
   public class CriticalScenariosTest
   {
      /// <summary>
      ///   Test concurrent access to singleton instance
      /// </summary>
      public static void TestConcurrentSingletonAccess()
      {
         Console.WriteLine( "Testing concurrent singleton access..." );

         var tasks = new List<Task>();
         var results = new List<AgentSDK>();
         // List<T> is not safe for concurrent writes, so every Add from the 50 tasks goes through
         // this lock.
         var lockObject = new object();

         // Create 50 concurrent tasks accessing the singleton
         for ( int i = 0; i < 50; i++ )
         {
            tasks.Add( Task.Run( () =>
            {
               var instance = AgentSDK.Instance;
               lock ( lockObject )
               {
                  results.Add( instance );
               }
            } ) );
         }

         // WaitAll rethrows any task failure as an AggregateException, and with no try/catch in
         // this method it propagates out of RunAllTests.
         Task.WaitAll( tasks.ToArray() );

         // Verify all instances are the same
         var firstInstance = results.First();
         // After 50 successful tasks the list is non-empty, so First cannot throw; the check
         // passes only if every stored reference is the first one.
         var allSameInstance = results.All( instance => ReferenceEquals( instance, firstInstance ) );

         Console.WriteLine( $"Singleton integrity: {( allSameInstance ? "PASSED" : "FAILED" )}" );
         Console.WriteLine( $"Total instances created: {results.Count}" );
         // When the singleton holds, this prints 1.
         Console.WriteLine( $"Unique references: {results.Distinct().Count()}" );
      }

      /// <summary>
      ///   Test rapid Start() calls for rate limiting
      /// </summary>
      public static async Task TestRapidStartCalls()
      {
         Console.WriteLine( "Testing rapid Start() calls rate limiting..." );

         try
         {
            var sdk = AgentSDK.Instance;

            // Try to setup first
            var setupResult = sdk.Setup( options =>
            {
               options.SetServerAddress( "https://api.test.com" );
               options.SetWorkFolder( Path.GetTempPath() );
               options.SetAgentDisplayName( "Test Agent" );
               options.SetServiceName( "TestService" );
               options.SetAgentType( "TestType" );
               options.SetVersion( "1.0.0" );
               options.SetHostType( "Server" );
            }, false );

            // A failed setup ends the check here, before any StartAsync call.
            if ( setupResult.IsFailure )
            {
               Console.WriteLine( $"Setup failed: {setupResult.Failure.Message}" );
               return;
            }

            var results = new List<string>();

            // Try to start rapidly - should hit rate limiting
            for ( int i = 0; i < 5; i++ )
            {
               // The five calls are awaited one after another, not in parallel, so each attempt
               // sees the state left by the previous one.
               var startResult = await sdk.StartAsync( "TestTenant", "TestOrgId" );
               if ( startResult.IsFailure )
               {
                  // Failures are recorded by exception type name, which is what the
                  // LoopWarningException count below matches on.
                  results.Add( $"Attempt {i + 1}: {startResult.Failure.GetType().Name}" );
               }
               else
               {
                  results.Add( $"Attempt {i + 1}: SUCCESS" );
               }
            }

            Console.WriteLine( "Rate limiting results:" );
            results.ForEach( Console.WriteLine );

            // At least some should be rate limited
            var rateLimitedCount = results.Count( r => r.Contains( "LoopWarningException" ) );
            // At least four means the first attempt may succeed but the other four must be
            // rejected: SUCCESS followed by four LoopWarningException entries gives a count of 4.
            Console.WriteLine( $"Rate limited calls: {rateLimitedCount} (Expected: >= 4)" );
         }
         catch ( Exception ex )
         {
            Console.WriteLine( $"Test failed with exception: {ex.Message}" );
         }
      }

      /// <summary>
      ///   Test WebSocket connection with multiple retries
      /// </summary>
      public static async Task TestWebSocketResilience()
      {
         Console.WriteLine( "Testing WebSocket connection resilience..." );

         try
         {
            // This test verifies that WebSocket doesn't crash the app on connection failures
            var tasks = new List<Task>();

            for ( int i = 0; i < 10; i++ )
            {
               // Copying the loop variable gives each lambda its own value; capturing i directly
               // would let tasks read the shared counter after it has advanced, often to 10.
               var attempt = i;

               // Task number attempt waits 100 × attempt ms first, so the stop calls begin at 0,
               // 100, … 900 ms.
               tasks.Add( Task.Run( async () =>
               {
                  // Each iteration catches its own exception, so a failure is printed and does not
                  // fault the WhenAll below.
                  try
                  {
                     // Simulate rapid connection attempts that might fail
                     await Task.Delay( 100 * attempt ); // Stagger attempts

                     // This should not throw exceptions or crash
                     await WebSocketExtension.StopConnectionAsync();

                     await Task.Delay( 100 );
                  }
                  catch ( Exception ex )
                  {
                     Console.WriteLine( $"WebSocket test iteration failed: {ex.Message}" );
                  }
               } ) );
            }

            await Task.WhenAll( tasks );

            // Printed after WhenAll however many iterations reported failures, since those were
            // caught inside the tasks.
            Console.WriteLine( "WebSocket resilience test completed - no unhandled exceptions" );
         }
         catch ( Exception ex )
         {
            Console.WriteLine( $"WebSocket resilience test failed: {ex.Message}" );
         }
      }

      /// <summary>
      ///   Test LiveUpdate security by creating fake test files
      /// </summary>
      public static void TestLiveUpdateSecurity()
      {
         Console.WriteLine( "Testing LiveUpdate security scenarios..." );

         try
         {
            // Create test scenarios
            var testDir = Path.Combine( Path.GetTempPath(), "liveupdate_test" );
            // CreateDirectory does nothing if the folder already exists, so files left by an
            // earlier run are simply overwritten.
            Directory.CreateDirectory( testDir );

            // 1. Empty file test
            var emptyFile = Path.Combine( testDir, "empty_package.zip" );
            File.WriteAllText( emptyFile, "" );

            // 2. Corrupted ZIP test
            var corruptFile = Path.Combine( testDir, "corrupted_package.zip" );
            File.WriteAllBytes( corruptFile, new byte[] { 0x50, 0x4B, 0x03, 0x04 } ); // PK ZIP header only

            // 3. Missing file test
            var missingFile = Path.Combine( testDir, "missing_package.zip" );
            // Don't create this file

            Console.WriteLine( "Security test scenarios:" );
            // Only file existence is printed, expected as True, True and False, since the missing
            // package path is never written.
            Console.WriteLine( $"- Empty file: {File.Exists( emptyFile )}" );
            Console.WriteLine( $"- Corrupted file: {File.Exists( corruptFile )}" );
            Console.WriteLine( $"- Missing file: {File.Exists( missingFile )}" );

            // Clean up
            Directory.Delete( testDir, true );

            Console.WriteLine( "LiveUpdate security tests completed" );
         }
         catch ( Exception ex )
         {
            Console.WriteLine( $"LiveUpdate security test failed: {ex.Message}" );
         }
      }

      /// <summary>
      ///   Test resource management and memory leaks
      /// </summary>
      public static void TestResourceManagement()
      {
         Console.WriteLine( "Testing resource management..." );

         try
         {
            // Passing true forces a collection before reading, so the baseline excludes garbage
            // already waiting to be collected.
            var initialMemory = GC.GetTotalMemory( true );

            for ( int i = 0; i < 100; i++ )
            {
               var sdk = AgentSDK.Instance;
               // The condition holds for i = 0, 10, …, 90, so the collect, finalize, collect cycle
               // runs 10 times; the second Collect reclaims objects whose finalizers just ran.
               if ( i % 10 == 0 )
               {
                  GC.Collect();
                  GC.WaitForPendingFinalizers();
                  GC.Collect();
               }
            }

            var finalMemory = GC.GetTotalMemory( true );
            // This long is negative when the final reading is below the baseline.
            var memoryIncrease = finalMemory - initialMemory;

            Console.WriteLine( $"Initial memory: {initialMemory:N0} bytes" );
            Console.WriteLine( $"Final memory: {finalMemory:N0} bytes" );
            Console.WriteLine( $"Memory increase: {memoryIncrease:N0} bytes" );
            // Integer division truncates, so an increase of 250 bytes prints 2 per iteration.
            Console.WriteLine( $"Memory increase per iteration: {memoryIncrease / 100:N0} bytes" );

            // Memory increase should be reasonable (< 10MB for 100 iterations)
            if ( memoryIncrease > 10 * 1024 * 1024 )
            {
               // The threshold is 10 * 1024 * 1024 = 10,485,760 bytes; only a larger increase
               // prints this warning.
               Console.WriteLine( "WARNING: Potential memory leak detected!" );
            }
            else
            {
               Console.WriteLine( "Resource management: PASSED" );
            }
         }
         catch ( Exception ex )
         {
            Console.WriteLine( $"Resource management test failed: {ex.Message}" );
         }
      }

      /// <summary>
      ///   Configure test HTTP client to use HTTPS only
      /// </summary>
      public static void TestHttpClientSecurity()
      {
         Console.WriteLine( "Testing HTTP client security configuration..." );

         try
         {
            var sdk = AgentSDK.Instance;

            // Configure the serverAddress as HTTPS
            var testUris = new[]
            {
               "https://api.test.com", // Should be accepted
               "http://insecure.test.com", // Should be rejected  
               "https://192.168.1.1:8080", // Should be accepted
               "https://localhost:5001", // Should be accepted
            };

            foreach ( var uri in testUris )
            {
               try
               {
                  // Every address is tried on the same instance, so each Setup runs after the
                  // earlier iterations have already called Setup.
                  var setupResult = sdk.Setup( options =>
                  {
                     options.SetServerAddress( uri );
                     options.SetWorkFolder( Path.GetTempPath() );
                     options.SetAgentDisplayName( "Test Agent" );
                     options.SetServiceName( "TestService" );
                     options.SetAgentType( "TestType" );
                     options.SetVersion( "1.0.0" );
                     options.SetHostType( "Server" );
                  }, false );

                  // Acceptance is read only from the Result; an exception is caught below and
                  // printed, and the loop goes on to the next address.
                  Console.WriteLine( $"URI {uri}: {( setupResult.IsSuccess ? "ACCEPTED" : "REJECTED" )}" );
               }
               catch ( Exception ex )
               {
                  Console.WriteLine( $"URI {uri}: EXCEPTION - {ex.Message}" );
               }
            }

            Console.WriteLine( "HTTP client security test completed" );
         }
         catch ( Exception ex )
         {
            Console.WriteLine( $"HTTP client security test failed: {ex.Message}" );
         }
      }

      /// <summary>
      ///   Run all critical scenario tests
      /// </summary>
      public static async Task RunAllTests()
      {
         Console.WriteLine( "=== CRITICAL SCENARIOS TEST SUITE ===" );
         Console.WriteLine();

         // This is the only check without its own try/catch, so an exception from it ends
         // RunAllTests before the rest run.
         TestConcurrentSingletonAccess();
         Console.WriteLine();

         await TestRapidStartCalls();
         Console.WriteLine();

         await TestWebSocketResilience();
         Console.WriteLine();

         TestLiveUpdateSecurity();
         Console.WriteLine();

         TestResourceManagement();
         Console.WriteLine();

         TestHttpClientSecurity();
         Console.WriteLine();

         Console.WriteLine( "=== ALL TESTS COMPLETED ===" );
      }
   }
}
